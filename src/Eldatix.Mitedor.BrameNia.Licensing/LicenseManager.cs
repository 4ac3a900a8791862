/*
 * Keeps a per-id license store on disk and answers license queries for serial numbers by combining
 * a capabilities web API, that store's cached responses and signed offline license imports. The
 * constructor derives the encryption IV, the key and the two file paths from the id, then loads
 * the store. GetLicense reloads the store, asks the server, falls back to the cache when the
 * server is unreachable or answers badly, and writes the store back. The store is two encrypted
 * files: the JSON license file, and a companion holding its MD5 and the id, which LoadFromFile
 * checks before it trusts the JSON. One semaphore serializes every read, write and delete of those
 * files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Duende.IdentityModel.Jwk;
using Eldatix.Mitedor.Common;
using RALBETO.LicenseManagement.Mitedor.Core.Model;

namespace Eldatix.Mitedor.BrameNia.Licensing
{
    public class LicenseManager
    {
        /// <summary>
        /// In-memory copy of the store. LoadFromFile replaces it only when the files pass every
        /// check, and the request and import methods change it before StoreToFile writes it out.
        /// </summary>
        private V2.LicenseFile _licenseFile;
        /// <summary>
        /// Derived only from the id, so every manager built with the same id encrypts and decrypts
        /// the files with the same pair.
        /// </summary>
        private readonly byte[] _iv;
        private readonly byte[] _key;
        /// <summary>
        /// Both names are hashes of the id plus a suffix, so each id maps to its own pair of files
        /// inside folderPath.
        /// </summary>
        private readonly string _filePath;
        private readonly string _fileHashPath;
        /// <summary>
        /// Prefix of every capabilities request URI; _apiKey is sent as the
        /// Ocp-Apim-Subscription-Key header.
        /// </summary>
        private readonly string _baseAddress;
        private readonly string _apiKey;
        /// <summary>
        /// Supplies the X and Y coordinates of the P-521 point that both VerifySignature overloads
        /// use.
        /// </summary>
        private readonly JsonWebKey _publicKey;
        /// <summary>
        /// A count of 1 makes this a mutex around file access. It is not reentrant: a method
        /// holding it must release it before calling another file method, or that method's Wait
        /// blocks forever.
        /// </summary>
        private readonly SemaphoreSlim _syncSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Only Id is set before loading, because LoadFromFile compares the stored id against it.
        /// The load result is discarded, so a missing or rejected store leaves this empty
        /// LicenseFile in place.
        /// </summary>
        public LicenseManager(string folderPath, string id, string baseAddress, string apiKey, JsonWebKey publicKey)
        {
            _publicKey = publicKey;
            _licenseFile = new V2.LicenseFile { Id = id };
            using (var sha512 = SHA512.Create())
            {
                // The IV is the first 16 bytes of SHA-512 over id + "iv" and the key is the first
                // 32 bytes of SHA-512 over id + "key", so both are fixed for a given id.
                var hash = sha512.ComputeHash(Encoding.ASCII.GetBytes(id + "iv"));
                _iv = hash.Take(16).ToArray();
                var hash2 = sha512.ComputeHash(Encoding.ASCII.GetBytes(id + "key"));
                _key = hash2.Take(32).ToArray();
            }
            var fileName = Common.EncryptedFile.GenerateHashedFileName(id + "license");
            var fileNameHash = Common.EncryptedFile.GenerateHashedFileName(id + "hash");
            _filePath = Path.Combine(folderPath, fileName);
            _fileHashPath = Path.Combine(folderPath, fileNameHash);
            _baseAddress = baseAddress;
            _apiKey = apiKey;
            LoadFromFile();
        }

        /// <summary>
        /// Accepts the store only when three checks pass in order. First, the companion's MD5 must
        /// match the license file's raw bytes; second, the id stored after that hash must match;
        /// third, the decrypted JSON must carry the same Id with a LastAccessed earlier than the
        /// current UTC time. Each failing branch releases the semaphore itself before it returns.
        /// On success _licenseFile is replaced and both files are rewritten, which advances
        /// LastAccessed; if either file is missing, the result is FileNotFound and memory is left
        /// untouched.
        /// </summary>
        private LicenseFileOpenResult LoadFromFile()
        {
            _syncSemaphore.Wait();
            if (File.Exists(_filePath) && File.Exists(_fileHashPath))
            { //The hash for the license file is valid if all 3 steps are passed.

                var isLastAccessedUpdated = false; //1. Check hash.
                using (var fileStream = new FileStream(_filePath, FileMode.Open))
                {
                    using (var cryptoStreamHash = Common.EncryptedFile.ReadFile(_fileHashPath, _iv, _key))
                    {
                        using (var binReader = new BinaryReader(cryptoStreamHash))
                        {
                            using (var md5 = MD5.Create())
                            {
                                // Hashes the encrypted bytes exactly as stored, so any change to
                                // the license file on disk breaks the match.
                                var hash = md5.ComputeHash(fileStream);
                                // Companion layout: the 16-byte MD5, then the ASCII id, then
                                // padding that is never read.
                                var hashCandidate = binReader.ReadBytes(hash.Length);
                                if (!hash.SequenceEqual(hashCandidate))
                                {
                                    _syncSemaphore.Release();
                                    return LicenseFileOpenResult.InvalidChecksum;
                                }
                                var idCoded = Encoding.ASCII.GetBytes(_licenseFile.Id);
                                var idDecoded = binReader.ReadBytes(idCoded.Length); //2. Check Id.
                                if (!idCoded.SequenceEqual(idDecoded))
                                {
                                    _syncSemaphore.Release();
                                    return LicenseFileOpenResult.InvalidChecksum;
                                }
                                // Rewinds because ComputeHash consumed the stream, and the same
                                // handle is decrypted next.
                                fileStream.Seek(0, SeekOrigin.Begin);
                            }
                        }
                    }

                    using (var cryptoStream = Common.EncryptedFile.ReadStream(fileStream, _iv, _key))
                    {
                        using (var streamReader = new StreamReader(cryptoStream))
                        {
                            var readData = streamReader.ReadToEnd().TrimEnd('\0');
                            V2.LicenseFile? tempData;
                            try
                            {
                                // Any exception while parsing counts as InvalidFormat. A JSON null
                                // literal parses to null and also ends as InvalidFormat below.
                                tempData = JsonSerializer.Deserialize<V2.LicenseFile>(readData);
                            }
                            catch (Exception)
                            {
                                _syncSemaphore.Release();
                                return LicenseFileOpenResult.InvalidFormat;
                            }
                            if (tempData != null)
                            {
                                var current = DateTime.UtcNow;
                                if (Equals(_licenseFile.Id, tempData.Id)) //3. Check timestamp.
                                {
                                    // A LastAccessed at or after now means the clock is behind the
                                    // last write, for example after it was set back, so the store
                                    // is refused.
                                    if (tempData.LastAccessed < current)
                                    {
                                        _licenseFile = tempData;
                                        isLastAccessedUpdated = true;
                                    }
                                    else
                                    {
                                        _syncSemaphore.Release();
                                        return LicenseFileOpenResult.InvalidLastAccessedTime;
                                    }
                                }
                                else
                                {
                                    _syncSemaphore.Release();
                                    return LicenseFileOpenResult.Error; //Id matching failed.
                                }
                            }
                            else
                            {
                                _syncSemaphore.Release();
                                return LicenseFileOpenResult.InvalidFormat;
                            }
                        }
                    }
                }
                // Released before StoreToFile, which takes the semaphore itself.
                _syncSemaphore.Release();
                if (isLastAccessedUpdated)
                {
                    StoreToFile();
                }
                return LicenseFileOpenResult.Success;
            }
            _syncSemaphore.Release();
            return LicenseFileOpenResult.FileNotFound;
        }

        /// <summary>
        /// Rewrites the license file first and the companion second, because the companion holds
        /// the MD5 of the freshly written license bytes. Each file is deleted and then opened with
        /// OpenOrCreate, so no bytes of longer earlier content remain.
        /// </summary>
        private void StoreToFile()
        {
            _syncSemaphore.Wait();
            File.Delete(_filePath);
            using (var cryptStream = Common.EncryptedFile.OpenFileForWrite(_filePath, _iv, _key, FileMode.OpenOrCreate))
            {
                var current = DateTime.UtcNow;
                var temp = current;
                // LastAccessed becomes the latest of three values: its old value, now, and, when a
                // server time is known, LastValidatedOnline minus 2 minutes. Example: now 10:00,
                // LastValidatedOnline 10:05 and old LastAccessed 09:50 give 10:03. The value never
                // moves backwards, so the next LoadFromFile needs a clock past it.
                if (_licenseFile.LastValidatedOnline != DateTime.MinValue)
                {
                    temp = current < _licenseFile.LastValidatedOnline.AddMinutes(-2) ? _licenseFile.LastValidatedOnline.AddMinutes(-2) : current;
                }
                _licenseFile.LastAccessed = temp < _licenseFile.LastAccessed ? _licenseFile.LastAccessed : temp;
                
                JsonSerializer.Serialize(cryptStream, _licenseFile);
                // Writes the closing encrypted block before disposal, so the MD5 computed below
                // covers the complete file.
                cryptStream.FlushFinalBlock();
            }

            // Reads the license file back from disk, so the hash covers exactly the bytes
            // LoadFromFile will later hash.
            using (var fileStream = File.OpenRead(_filePath))
            {
                File.Delete(_fileHashPath);
                using (var cryptStream = Common.EncryptedFile.OpenFileForWrite(_fileHashPath, _iv, _key, FileMode.OpenOrCreate))
                {
                    using (var md5 = MD5.Create())
                    {
                        var hash = md5.ComputeHash(fileStream);
                        cryptStream.Write(hash, 0, hash.Length);
                        var idCoded = Encoding.ASCII.GetBytes(_licenseFile.Id);
                        cryptStream.Write(idCoded, 0, idCoded.Length);
                        //Imitate content, to prevent easy indexing of license files.
                        var rnd = new Random();
                        // The bound is drawn again on every pass, and each write is 0 to 7 zero
                        // bytes, so the companion's size varies from one write to the next.
                        for (var i = 0; i < rnd.Next(64, 2048); i++)
                        {
                            var temp = new byte[rnd.Next(8)];
                            cryptStream.Write(temp, 0, temp.Length);
                        }
                        cryptStream.FlushFinalBlock();
                    }
                }
            }
            _syncSemaphore.Release();
        }

        /// <summary>
        /// File.Delete does not throw for a missing file, so a pair that is only half present is
        /// also cleared.
        /// </summary>
        private void DeleteLicenseFiles()
        {
            _syncSemaphore.Wait();
            File.Delete(_filePath);
            File.Delete(_fileHashPath);
            _syncSemaphore.Release();
        }

        /// <summary>
        /// Changes memory only. The value reaches disk on the next StoreToFile, which also uses it
        /// to bound LastAccessed.
        /// </summary>
        private void UpdateValidatedOnlineTime(DateTime validatedTime)
        {
            _licenseFile.LastValidatedOnline = validatedTime;
        }

        /// <summary>
        /// Returns the stored license id hash for a serial. A null or unknown serial yields an
        /// empty string, which callers treat as no mapping.
        /// </summary>
        private string GetLicenseId(string serialNumber)
        {
            if (serialNumber != null && _licenseFile.SerialLicenseDictionary.TryGetValue(serialNumber, out var licenseKeyHash))
            {
                return licenseKeyHash;
            }
            return string.Empty;
        }

        /// <summary>
        /// A null licenseId removes the mapping, because of ModifyValue's null rule.
        /// </summary>
        private void AddOrUpdateLicenseId(string serialNumber, string licenseId)
        {
            ModifyValue(_licenseFile.SerialLicenseDictionary, serialNumber, licenseId);
        }

        /// <summary>
        /// Collects the distinct license ids across all serials, compared ordinally, so an id
        /// shared by several serials is tried only once. The result is empty when no serial is
        /// mapped.
        /// </summary>
        private IEnumerable<string> GetLicenseKeys()
        {
            var hashSet = new HashSet<string>(StringComparer.Ordinal);
            foreach(var key in _licenseFile.SerialLicenseDictionary.Values)
            {
                if (!hashSet.Contains(key))
                {
                    hashSet.Add(key);
                }
            }
            return hashSet;
        }

        /// <summary>
        /// Queries the capabilities endpoint for one serial and maps the outcome to a state. A
        /// thrown request, including the 20-second timeout, gives CouldNotConnect; a non-success
        /// status gives InvalidResponse; a body without Capability gives ValidResponseNoLicense;
        /// anything else gives ValidResponseLicense with the parsed body. A body that is not valid
        /// JSON makes Deserialize throw JsonException out of this method.
        /// </summary>
        internal async Task<V2.LicenseBackendResponse> GetPhysicalItemCapabilities(string serialNumber, string? licenseKey = null)
        {
            var response = new V2.LicenseBackendResponse();
            // Each call builds and disposes its own client, so the header and the timeout apply to
            // this request alone.
            using var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Add("Ocp-Apim-Subscription-Key", _apiKey);
            // Example: serial S and key K give
            // {base}/api/v2/capabilities?SerialNumber=S&LicenseID=K. A null or empty key drops the
            // LicenseID part, and both values are inserted as they are.
            var requestUri = string.IsNullOrEmpty(licenseKey) ? $"{_baseAddress}{"/api/v2/capabilities?SerialNumber="}{serialNumber}" : $"{_baseAddress}{"/api/v2/capabilities?SerialNumber="}{serialNumber}{"&LicenseID="}{licenseKey}";
            
            HttpResponseMessage? httpResponse = null;
            try
            {
                httpClient.Timeout = TimeSpan.FromSeconds(20);
                httpResponse = await httpClient.GetAsync(requestUri);
            }
            catch (Exception e)
            {
                httpResponse = null;
                _ = $"{e.Message} {e.InnerException}";
                response.ServerResponseState = LicenseServerResponseState.CouldNotConnect;
                return response;
            }

            // httpResponse is set here, because every exception from GetAsync returns above.
            if (httpResponse.IsSuccessStatusCode)
            {
                var contentData = await httpResponse.Content.ReadAsStringAsync();
                var result = JsonSerializer.Deserialize<LicenseResponseInfo>(contentData);
                // A JSON null body, or one without Capability, counts as a reachable server with
                // no license.
                if(result == null || result.Capability == null)
                {
                    response.ServerResponseState = LicenseServerResponseState.ValidResponseNoLicense;
                    return response;
                }
                foreach(var product in result.Capability.Products)
                {
                    foreach(var feature in product.Features)
                    {
                    }
                }
                response.LicenseResponse = result;
                response.ServerResponseState = LicenseServerResponseState.ValidResponseLicense;
                return response;
            }
            response.ServerResponseState = LicenseServerResponseState.InvalidResponse;
            return response;
        }

        /// <summary>
        /// Resolves a license for a serial that has no stored license id. It tries each known
        /// license id against the server and keeps the first that returns a license; failing that,
        /// it uses the hash of the supplied licenseKey. A successful id is mapped to the serial in
        /// memory only, and nothing is written to disk here. When the serial already has a stored
        /// id, no request is made and both returned objects keep their defaults. The tuple returns
        /// the last raw backend response alongside the result for the caller.
        /// </summary>
        private async Task<(V2.LicenseBackendResponse, V2.LicenseResponse)> GetLicenseLegacy(string serialNumber, string licenseKey)
        {
            var licenseKeyHash = GetLicenseId(serialNumber);
            var licenseBackendResponse = new V2.LicenseBackendResponse();
            var result = new V2.LicenseResponse();
            if (string.IsNullOrEmpty(licenseKeyHash))
            {
                var isNotFound = true;
                foreach (var licenseKeyHashFromActiveLicense in GetLicenseKeys())
                {
                    licenseBackendResponse = await GetPhysicalItemCapabilities(serialNumber, licenseKeyHashFromActiveLicense);
                    if (licenseBackendResponse.ServerResponseState == LicenseServerResponseState.ValidResponseLicense)
                    {
                        AddOrUpdateLicenseId(serialNumber, licenseKeyHashFromActiveLicense);
                        result.Status = LicenseResponseStatus.ResponseFromServer;
                        result.Info = licenseBackendResponse.LicenseResponse;
                        isNotFound = false;
                        break;
                    }
                }
                if (isNotFound)
                {
                    if (string.IsNullOrEmpty(licenseKey))
                    {
                        // NotSet here means the loop sent no request, because no license ids are
                        // stored, so one probe is sent to obtain a real server state.
                        if (licenseBackendResponse.ServerResponseState is LicenseServerResponseState.NotSet)
                        {
                            licenseBackendResponse = await GetPhysicalItemCapabilities(serialNumber, "0"); //To get Missing key/Invalid key error codes.
                        }
                        // Without a key, an unreachable server reports NoInternetConnection, and
                        // every other state asks for key input.
                        if(licenseBackendResponse.ServerResponseState == LicenseServerResponseState.CouldNotConnect)
                        {
                            result.Status = LicenseResponseStatus.NoInternetConnection;
                            result.Info = null;
                        }
                        else
                        {
                            result.Status = LicenseResponseStatus.RequireKeyInput;
                            result.Info = null;
                        }
                        return (licenseBackendResponse, result);
                    }
                    // The typed key is sent only as its hash, the same form that
                    // SerialLicenseDictionary stores.
                    licenseKeyHash = LicenseKeyGenerator.GenerateHash(licenseKey);
                    try
                    {
                        licenseBackendResponse = await GetPhysicalItemCapabilities(serialNumber, licenseKeyHash);
                        // Every state other than ValidResponseLicense leaves the result at its
                        // defaults; the caller reads the backend state for the reason.
                        switch (licenseBackendResponse.ServerResponseState)
                        {
                            case LicenseServerResponseState.NotSet:
                            case LicenseServerResponseState.ValidResponseNoLicense:
                            case LicenseServerResponseState.InvalidResponse:
                            case LicenseServerResponseState.CouldNotConnect:
                            case LicenseServerResponseState.MissingKey:
                                break;
                            case LicenseServerResponseState.ValidResponseLicense:
                                result.Status = LicenseResponseStatus.ResponseFromServer;
                                result.Info = licenseBackendResponse.LicenseResponse;
                                AddOrUpdateLicenseId(serialNumber, licenseKeyHash);
                                break;
                        }
                    }
                    catch (Exception)
                    {
                        // Connection failures already come back as CouldNotConnect, so this catch
                        // sees other exceptions, such as a JsonException from a malformed body.
                        result.Status = LicenseResponseStatus.NoInternetConnection;
                    }
                }
            }
            return (licenseBackendResponse, result);
        }

        /// <summary>
        /// Loads the store, asks the server about the serial without a license id, and builds the
        /// result from that answer. When the server is unreachable or answers badly, it uses the
        /// cached response instead. Checksum and format failures delete both files, and the method
        /// continues with whatever _licenseFile already held. A future LastAccessed presets
        /// TimeDifferenceFromServerTooBig, which a later branch may overwrite, and states such as
        /// ValidResponseNoLicense leave the result as the file stage set it. When the request step
        /// throws, the catch answers from the cache without writing anything.
        /// </summary>
        public async Task<V2.LicenseResponse> GetLicense(string serialNumber, string licenseKey = "")
        {
            var result = new V2.LicenseResponse();
            switch (LoadFromFile())
            {
                case LicenseFileOpenResult.InvalidChecksum:
                    if (Common.Logging.Log.CheckLogLevel(Common.Logging.LogLevel.Error))
                    {
                        Common.Logging.Log.Write(Common.Logging.LogLevel.Error, "Get license: InvalidChecksum");
                    }
                    // Deleting on corruption lets the next StoreToFile start a fresh pair from the
                    // current in-memory state.
                    DeleteLicenseFiles();
                    break;
                case LicenseFileOpenResult.InvalidFormat:
                    if (Common.Logging.Log.CheckLogLevel(Common.Logging.LogLevel.Error))
                    {
                        Common.Logging.Log.Write(Common.Logging.LogLevel.Error, "Get license: InvalidFormat");
                    }
                    DeleteLicenseFiles();
                    break;
                case LicenseFileOpenResult.InvalidLastAccessedTime:
                    // The files are kept; only the status is preset.
                    result.Status = LicenseResponseStatus.TimeDifferenceFromServerTooBig;
                    break;
                case LicenseFileOpenResult.Success:
                    //Both valid server response or file response fetching is considered to be under the same case.
                    break;
                case LicenseFileOpenResult.FileNotFound:
                    //Logging info --> No hay nada que hacer. Es usado el primera vez. Se guardará más adelante cuando se estabelezca una comunicación.
                    break;
                case LicenseFileOpenResult.Error:
                    break;
            }

            try
            {
                // No license id is sent, so the server answers by serial alone.
                var response = await GetPhysicalItemCapabilities(serialNumber);
                if (response.ServerResponseState == LicenseServerResponseState.ValidResponseLicense)
                {
                    result.Status = LicenseResponseStatus.ResponseFromServer;
                    result.Info = response.LicenseResponse;
                    
                    // The server's clock becomes LastValidatedOnline before the skew check, so it
                    // is kept even when the status is downgraded below.
                    UpdateValidatedOnlineTime(result.Info.CurrentDateTime);
                    // Example: a server at 12:00 UTC and a local clock at 13:01 UTC are 61 minutes
                    // apart, which flags TimeDifferenceFromServerTooBig. The license info is still
                    // returned and cached.
                    if (Math.Abs((DateTime.UtcNow - result.Info.CurrentDateTime).TotalMinutes) > 60) //Check for time discrepancies if we have internet connection.
                    {
                        result.Status = LicenseResponseStatus.TimeDifferenceFromServerTooBig;
                    }

                    // Caches the latest answer per serial for later offline use; StoreToFile below
                    // writes it to disk.
                    ModifyValue(_licenseFile.LicenseResponseCache, serialNumber, result.Info);
                }
                else if (response.ServerResponseState is LicenseServerResponseState.InvalidResponse or LicenseServerResponseState.CouldNotConnect)
                {
                    //Check time.
                    if (_licenseFile.LicenseResponseCache.TryGetValue(serialNumber, out var responseInfo))
                    {
                        // When the cached server time is not earlier than now, neither branch
                        // below runs, and the status stays as the file stage set it.
                        var current = DateTime.UtcNow;
                        if (responseInfo.CurrentDateTime < current) //Check if time has been reversed on system between usages.
                        {
                            // With a ping frequency of 7 and validation on the 1st, GetDaysLeft
                            // gives 1 on the 8th, so the cache is still used. From the 9th it
                            // gives 0 and the cache is refused.
                            if (LicenseInformation.GetDaysLeft(_licenseFile.LastValidatedOnline, responseInfo.Capability.OnlinePingFrequency) < 1)
                            {
                                //Offline grace periods expired.
                                result.Status = LicenseResponseStatus.RequireOnlineCheck;
                                result.Info = null;
                            }
                            else
                            {
                                //All checks passed. Use cached license if possible.
                                result.Status = LicenseResponseStatus.ResponseFromFile;
                                result.Info = responseInfo;
                            }
                        }
                    }
                    else if (response.ServerResponseState == LicenseServerResponseState.CouldNotConnect)
                    {
                        result.Status = LicenseResponseStatus.NoInternetConnection;
                        result.Info = null;
                    }
                }
                // Runs after both online and offline outcomes, and also advances LastAccessed.
                StoreToFile();
            }
            catch (Exception)
            {
                //No connection at all.
                if (_licenseFile.LicenseResponseCache.TryGetValue(serialNumber, out var responseInfo))
                {
                    var current = DateTime.UtcNow;
                    if (responseInfo.CurrentDateTime < current) //Check if time has been reversed on system between usages.
                    {
                        // Unlike the branch above, this check uses exact time. With a frequency of
                        // 7 and a last validation at 10:00 on the 1st, the cache stays usable
                        // until 10:00 on the 8th.
                        if ((_licenseFile.LastValidatedOnline.AddDays(responseInfo.Capability.OnlinePingFrequency) - current).TotalDays < 0)
                        {
                            //Offline grace periods expired.
                            result.Status = LicenseResponseStatus.RequireOnlineCheck;
                            result.Info = null;
                        }
                        else
                        {
                            //All checks passed. Use cached license if possible.
                            result.Status = LicenseResponseStatus.ResponseFromFile;
                            result.Info = responseInfo;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Refreshes every serial that has a stored license id by calling GetLicense for each, and
        /// returns true when at least one answer came from the server. Only a successfully loaded
        /// store is iterated. Checksum and format failures delete both files, and every other
        /// result returns false without any request.
        /// </summary>
        public async Task<bool> TryUpdateLicensesAsync()
        {
            var updateResult = false;
            switch (LoadFromFile())
            {
                case LicenseFileOpenResult.Success:
                    foreach (var serialNumber in _licenseFile.SerialLicenseDictionary)
                    {
                        // Each serial is passed with its stored license id as licenseKey.
                        var result = await GetLicense(serialNumber.Key, serialNumber.Value);
                        if (result.Status == LicenseResponseStatus.ResponseFromServer)
                        {
                            updateResult = true;
                        }
                    }
                    break;
                case LicenseFileOpenResult.InvalidChecksum:
                    if (Common.Logging.Log.CheckLogLevel(Common.Logging.LogLevel.Error))
                    {
                        Common.Logging.Log.Write(Common.Logging.LogLevel.Error, "Update license: InvalidChecksum");
                    }
                    DeleteLicenseFiles();
                    break;
                case LicenseFileOpenResult.InvalidFormat:
                    if (Common.Logging.Log.CheckLogLevel(Common.Logging.LogLevel.Error))
                    {
                        Common.Logging.Log.Write(Common.Logging.LogLevel.Error, "Update license: InvalidFormat");
                    }
                    DeleteLicenseFiles();
                    break;
                case LicenseFileOpenResult.InvalidLastAccessedTime:
                case LicenseFileOpenResult.Error:
                    break;
            }
            return updateResult;
        }

        /// <summary>
        /// Turns a response into dates and a status, using only the first product. NotActivated
        /// covers a missing Info, Capability or product list, an empty list, or a StatusCode of
        /// int.MinValue. If ExpirationDate does not parse, the status keeps its default and the
        /// dates stay unset, but the features are still listed. Example: expiry on the 10th with a
        /// GracePeriod of 5 ends the grace on the 15th; the 10th gives Activated, the 12th gives
        /// GracePeriod, and the 16th gives Expired with no features.
        /// </summary>
        public LicenseInformation GetLicenseInformation(V2.LicenseResponse licenseResponse)
        {
            var result = new LicenseInformation { ResponseStatus = licenseResponse.Status };
            if(licenseResponse.Info == null || licenseResponse.Info.Capability == null || licenseResponse.Info.Capability.Products == null || !licenseResponse.Info.Capability.Products.Any() || licenseResponse.Info.StatusCode == int.MinValue)
            {
                result.Status = LicenseStatus.NotActivated;
                return result;
            }
            result.DaysOfOfflineUsage = licenseResponse.Info.Capability.OnlinePingFrequency;
            // Taken from the stored license file, not from the response, so it is the last server
            // or import time this manager recorded.
            result.LastValidatedOnline = _licenseFile.LastValidatedOnline;
            var product = licenseResponse.Info.Capability.Products.First();
            if (DateTime.TryParse(product.ExpirationDate, out var expirationDate))
            {
                result.ExpirationDate = expirationDate;
                var currentDate = DateTime.Today;
                result.GracePeriodEndDate = expirationDate.AddDays(licenseResponse.Info.Capability.GracePeriod);
                if (currentDate > result.GracePeriodEndDate)
                {
                    result.Status = LicenseStatus.Expired;
                    return result;
                }
                if (currentDate > expirationDate && currentDate <= result.GracePeriodEndDate)
                {
                    result.Status = LicenseStatus.GracePeriod;
                }
                else
                {
                    result.Status = LicenseStatus.Activated;
                }
            }
            foreach (var feature in product.Features)
            {
                result.LicensedFeatures.Add(feature.FeatureName); //Not adding feature.Name due to possibly being empty string (V1 LicenseResponse).
            }
            return result;
        }
        /// <summary>
        /// Works as an upsert in which null means delete. A null value removes an existing key and
        /// is ignored for a missing key, so this method never stores a null.
        /// </summary>
        private static void ModifyValue<TKey, TValue>(Dictionary<TKey, TValue> dictionary, TKey key, TValue? value)
        {
            if (dictionary.ContainsKey(key))
            {
                if(value == null)
                {
                    dictionary.Remove(key);
                }
                else
                {
                    dictionary[key] = value; //Replace old value.
                }
            }
            else if(value != null)
            {
                dictionary.Add(key, value); //Insert new value.
            }
        }

        /// <summary>
        /// Imports a license file from a file.<br/><b>Note: The imported license will only be updated to <see cref="V2.LicenseFile.LastValidatedOnline"/> if the license is valid.</b>
        /// </summary>
        /// <param name="filePath">The path to the file to import.</param>
        /// <param name="serialNumber">The serial number to compare with. If the serial number is not equal to the one in the license file, the import will fail.</param>
        /// <returns>The import result.</returns>
        public ImportResult TryImportLicense(string filePath, out SignedContent<LicenseResponseInfo>? importedLicense, string? serialNumber = null)
        {
            using var fileStream = File.OpenRead(filePath);
            return TryImportLicense(fileStream, out importedLicense, serialNumber);
        }
        /// <summary>
        /// Imports a license file from a stream.<br/><b>Note: The imported license will only be updated to <see cref="V2.LicenseFile.LastValidatedOnline"/> if the license is valid.</b>
        /// </summary>
        /// <param name="stream">The stream containing the license file to import.</param>
        /// <param name="serialNumber">The serial number to compare with. If the serial number is not equal to the one in the license file, the import will fail.</param>
        /// <returns>The import result.</returns>
        public ImportResult TryImportLicense(Stream stream, out SignedContent<LicenseResponseInfo>? importedLicense, string? serialNumber = null)
        {
            // Disposing the reader also disposes the caller's stream.
            using var streamReader = new StreamReader(stream);
            // Only the exact text "License":{ with no whitespace is renamed.
            var contentData = streamReader.ReadToEnd().TrimEnd('\0').Replace("\"License\":{", "\"Content\":{"); //LicenseResponseInfo vs SignedContent have misaligned property names for same objects.
            try
            {
                importedLicense = JsonSerializer.Deserialize<SignedContent<LicenseResponseInfo>>(contentData);
            }
            catch (JsonException)
            {
                importedLicense = null;
                return ImportResult.InvalidFileFormat;
            }
            // The signature is checked over Content as System.Text.Json re-serializes it, not over
            // the file text, so it verifies only when that serialization reproduces the signed
            // bytes.
            if (VerifySignature(importedLicense))
            {
                // A license time ahead of the local clock is refused before anything is stored, in
                // line with the LastAccessed check in LoadFromFile.
                if (importedLicense.Content.CurrentDateTime > DateTime.UtcNow)
                {
                    return ImportResult.SystemClockOutOfSync;
                }
                // A null or empty serialNumber skips the comparison, so the license is accepted
                // for whichever serial it names.
                if (!string.IsNullOrEmpty(serialNumber) &&
                    !string.Equals(importedLicense.Content.Capability.SerialNumber, serialNumber))
                {
                    return ImportResult.WrongSerialNumber;
                }
                // The cache, the serial-to-id mapping and LastValidatedOnline are updated
                // together, then written to disk. The id is stored as the hash of LicenseId, the
                // same form GetLicenseLegacy uses.
                ModifyValue(_licenseFile.LicenseResponseCache, importedLicense.Content.Capability.SerialNumber, importedLicense.Content);
                AddOrUpdateLicenseId(importedLicense.Content.Capability.SerialNumber, LicenseKeyGenerator.GenerateHash(importedLicense.Content.Capability.LicenseId)); //Map serialNumber to licenseId.
                _licenseFile.LastValidatedOnline = importedLicense.Content.CurrentDateTime;
                StoreToFile();
                return ImportResult.Success;
            }
            return ImportResult.InvalidSignature;
        }

        /// <summary>
        /// Verifies ECDSA over the NIST P-521 curve with SHA-512. The public point comes from the
        /// key's X and Y, decoded with Convert.FromBase64String, and a Signature that is not valid
        /// Base64 makes that call throw FormatException.
        /// </summary>
        public bool VerifySignature(SignedContent<LicenseResponseInfo> licenseImport)
        {
            var contentData = JsonSerializer.SerializeToUtf8Bytes(licenseImport.Content);
            var signature = Convert.FromBase64String(licenseImport.Signature);
            var publicPointX = Convert.FromBase64String(_publicKey.X);
            var publicPointY = Convert.FromBase64String(_publicKey.Y);
            var dsa = ECDsa.Create(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP521,
                Q = new ECPoint { X = publicPointX, Y = publicPointY }
            });
            var verificationResult = dsa.VerifyData(contentData, signature, HashAlgorithmName.SHA512);
            return verificationResult;
        }

        /// <summary>
        /// Performs the same check as the overload above, applied to a V3 license response.
        /// </summary>
        public bool VerifySignature(SignedContent<V3.LicenseResponse> signedLicense)
        {
            var signature = Convert.FromBase64String(signedLicense.Signature);
            var contentData = JsonSerializer.SerializeToUtf8Bytes(signedLicense.Content);
            var publicPointX = Convert.FromBase64String(_publicKey.X);
            var publicPointY = Convert.FromBase64String(_publicKey.Y);
            var dsa = ECDsa.Create(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP521,
                Q = new ECPoint { X = publicPointX, Y = publicPointY }
            });
            var verificationResult = dsa.VerifyData(contentData, signature, HashAlgorithmName.SHA512);
            return verificationResult;
        }
    }
}
