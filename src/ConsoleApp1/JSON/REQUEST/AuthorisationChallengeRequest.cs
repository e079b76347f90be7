/*
 * Request body for the authorisation challenge; property names become JSON keys.
 */
using ConsoleApp1.JSON.COMMON;

namespace ConsoleApp1.JSON.REQUEST
{
    class AuthorisationChallengeRequest
    {
        public contextIdentifierClass contextIdentifier { get; set; }
    }
}
