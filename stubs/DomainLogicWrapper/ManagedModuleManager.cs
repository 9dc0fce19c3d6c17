// Stand-in for the token middleware and the smart card (a plain stand-in for a device),
// written for this project.
//
// Token folder format: each direct sub-folder of $WELDENIX_TOKENS is one reader. It holds
// token.ini, key=value lines (UTF-8; unknown keys and blank lines are ignored):
//
//     reader=Reader 1
//     card=true
//     label=My Token
//     serial=0001
//     type=Valid
//     pin=12345678
//     retries=3
//     maxretries=3
//     pinchange=false
//
// card=false means an empty reader (the other keys may then be missing). type is a
// ManagedTokenTypes name. Certificates are the files certificates/<SHA-1 thumbprint in
// upper-case hex>.cer (DER) in that folder.

using System;
using System.IO;
using System.Linq;

namespace DomainLogicWrapper
{
    /// <summary>
    /// Lists the readers (token folders) under $WELDENIX_TOKENS.
    /// </summary>
    public class ManagedModuleManager
    {
        /// <summary>
        /// One module for each reader that holds a card.
        /// </summary>
        public ManagedModule[] listActiveModules()
        {
            return listAllModules().Where(module => module.hasToken()).ToArray();
        }

        /// <summary>
        /// One module for each reader, the empty ones included, ordered by folder name.
        /// </summary>
        public ManagedModule[] listAllModules()
        {
            string root = Environment.GetEnvironmentVariable("WELDENIX_TOKENS");
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                throw new ManagedModuleInactiveException();
            }

            return Directory.GetDirectories(root)
                .OrderBy(folder => Path.GetFileName(folder), StringComparer.Ordinal)
                .Select(folder => new ManagedModule(folder))
                .ToArray();
        }
    }
}
