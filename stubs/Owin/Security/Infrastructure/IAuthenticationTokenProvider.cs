// Stands in for Katana's Microsoft.Owin.Security.Infrastructure token-provider types: the hook through which
// the token endpoint makes refresh tokens (CreateAsync) and turns them back into tickets (ReceiveAsync).
using System.Threading.Tasks;

namespace Microsoft.Owin.Security.Infrastructure
{
    public interface IAuthenticationTokenProvider
    {
        void Create(AuthenticationTokenCreateContext context);

        Task CreateAsync(AuthenticationTokenCreateContext context);

        void Receive(AuthenticationTokenReceiveContext context);

        Task ReceiveAsync(AuthenticationTokenReceiveContext context);
    }

    public class AuthenticationTokenCreateContext
    {
        public AuthenticationTokenCreateContext(IOwinContext context, AuthenticationTicket ticket)
        {
            OwinContext = context;
            Ticket = ticket;
        }

        public IOwinContext OwinContext { get; private set; }

        public AuthenticationTicket Ticket { get; private set; }

        /// <summary>The token the provider made; null when it made none.</summary>
        public string Token { get; private set; }

        public void SetToken(string tokenValue)
        {
            Token = tokenValue;
        }
    }

    public class AuthenticationTokenReceiveContext
    {
        public AuthenticationTokenReceiveContext(IOwinContext context, string token)
        {
            OwinContext = context;
            Token = token;
        }

        public IOwinContext OwinContext { get; private set; }

        public string Token { get; private set; }

        /// <summary>The ticket the provider found for <see cref="Token"/>; null when it found none.</summary>
        public AuthenticationTicket Ticket { get; private set; }

        public void SetTicket(AuthenticationTicket ticket)
        {
            Ticket = ticket;
        }
    }
}
