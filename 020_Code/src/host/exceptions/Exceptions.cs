// The namespace that Application.cs and ApplicationData.cs import: the host library raises no exception types of its own
// beyond ErrorResponseException (TORRELIO.Abcc.Host.message), so it holds none.
namespace TORRELIO.Abcc.Host.exceptions
{
}
