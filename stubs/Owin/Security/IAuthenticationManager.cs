// Stands in for Katana's Microsoft.Owin.Security.IAuthenticationManager (context.Authentication): the request's user.
using System.Security.Claims;
using System.Security.Principal;

namespace Microsoft.Owin.Security
{
    /// <summary>
    /// Katana's interface also has SignIn, SignOut and Challenge.
    /// </summary>
    public interface IAuthenticationManager
    {
        ClaimsPrincipal User { get; set; }
    }

    internal sealed class AuthenticationManager : IAuthenticationManager
    {
        private readonly IOwinRequest _request;

        public AuthenticationManager(IOwinRequest request)
        {
            _request = request;
        }

        public ClaimsPrincipal User
        {
            get
            {
                IPrincipal user = _request.User;
                return user == null ? null : (user as ClaimsPrincipal ?? new ClaimsPrincipal(user));
            }
            set { _request.User = value; }
        }
    }
}
