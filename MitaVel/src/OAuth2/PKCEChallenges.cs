/*
 * Holds a PKCE code challenge, its method and the matching code verifier, with a cloud id, session
 * state, active flag and creator.
 */
namespace MitaVel.OAuth2
{
    public class PKCEChallenges
    {
        public string CodeChallengeMethod { get; set; }
        public string CodeChallenge { get; set; }
        public string CodeVerifier { get; set; }
        public int CloudId { get; set; }
        public string SessionState { get; set; }
        public bool Active { get; set; }
        public string CreatedBy { get; set; }
    }
}
