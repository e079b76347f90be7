/*
 * Challenge reply; its timestamp and challenge feed the init-token XML.
 */
using System.Security.Policy;

namespace ConsoleApp1.JSON.RESPONSE
{
    class AuthorisationChallengeResponse
    {
        public string timestamp { get; set; }
        
        public string challenge { get; set; }
    }
}
