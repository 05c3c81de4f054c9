// Stand-in for System.DirectoryServices.AccountManagement, which Mono does not have (non-Windows builds only).
// It stands in for the Windows account store: user names and passwords are checked against a plain
// accounts file, one "user:password" a line, that the environment variable WINDOWS_ACCOUNTS names
// (default: accounts.txt in the working directory). User names are matched case-insensitively, as Windows does.
using System.Collections.Generic;
using System.IO;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine, Domain }

    public enum IdentityType { SamAccountName }

    public class PrincipalOperationException : Exception
    {
        public int ErrorCode { get; protected set; }
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType, string name)
        {
        }

        internal Dictionary<string, string> ReadAccounts()
        {
            var accounts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in File.ReadAllLines(Environment.GetEnvironmentVariable("WINDOWS_ACCOUNTS") ?? "accounts.txt"))
            {
                var colon = line.IndexOf(':');
                if (colon > 0)
                {
                    accounts[line.Substring(0, colon)] = line.Substring(colon + 1);
                }
            }
            return accounts;
        }

        public bool ValidateCredentials(string userName, string password)
        {
            string stored;
            return ReadAccounts().TryGetValue(userName, out stored) && stored == password;
        }

        public void Dispose()
        {
        }
    }

    public class UserPrincipal
    {
        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return context.ReadAccounts().ContainsKey(identityValue) ? new UserPrincipal() : null;
        }
    }
}
