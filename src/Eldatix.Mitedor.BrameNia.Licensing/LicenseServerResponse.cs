using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Licensing.Sep;
using Duende.IdentityModel.Client;
using System.Text.Json;
using Org.BouncyCastle.Utilities.Encoders;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Security.Claims;
using Org.BouncyCastle.Asn1.X509;
using Eldatix.Mitedor.BrameNia.Licensing.Online;


namespace Eldatix.Mitedor.BrameNia.Licensing
{
}
