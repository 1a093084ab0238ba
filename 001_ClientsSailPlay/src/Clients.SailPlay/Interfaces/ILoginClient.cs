/*
 * Login contract whose result Authenticator checks for status and token before every request.
 */
using Clients.SailPlay.ResponceContent;
using RestSharp;

namespace Clients.SailPlay.Interfaces
{
    public interface ILoginClient
    {
        RestResponse<LoginResponceContent> Login();
    }
}
