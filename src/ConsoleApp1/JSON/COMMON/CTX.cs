/*
 * Shared JSON shape naming a context by type and identifier.
 */
using System.Security.Policy;

namespace ConsoleApp1.JSON.COMMON
{
    class contextIdentifierClass
    {
        public string type { get; set; }
        public string identifier { get; set; }

    }
}
