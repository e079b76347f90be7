/*
 * Reply to the init-token call, read by exact, case-sensitive property name; sessionToken.token is
 * the value later calls send as the session token.
 */
using System.Security.Policy;

namespace ConsoleApp1.JSON.RESPONSE
{
    class InitTokenResponse
    {
        public string timestamp { get; set; }
        public string referenceNumber { get; set; }

        public sessionTokenClass sessionToken { get; set; }

      

    }

    /// <summary>
    /// Holds the session token and the context it was issued for.
    /// </summary>
    class sessionTokenClass
    {
        public string token { get; set; }
        public contextClass context { get; set; }
    }

    class contextClass
    {
        public JSON.COMMON.contextIdentifierClass contextIdentifier { get; set; }
        public contextNameClass contextName { get; set; }
        /// <summary>
        /// Maps a JSON array; a missing key leaves it null.
        /// </summary>
        public credentialsRoleElem[] credentialsRoleList { get; set; }

    }

    class contextNameClass
    {
        public string fullName { get; set; }
    }

    class credentialsRoleElem
    {
        public string type { get; set; }
        public string roleType { get; set; }
        public string roleDescription { get; set; }
        public string startTimestamp { get; set; }

    }
}
