/*
 * Holds an AD user's names and account identifiers as plain strings, so candidate lists keep no
 * link to a directory object. ToString builds the display text from these fields.
 */
using System.DirectoryServices.AccountManagement;

namespace PrepareADUsers
{
    public partial class MainWindow
    {
        // ------------------------------------------------------------
        // Lightweight-DTO (keine UnderlyingObject-Referenz)
        // ------------------------------------------------------------
        public class AdUserDto
        {
            public string DisplayName          { get; set; }
            public string UserPrincipalName    { get; set; }
            public string SamAccountName       { get; set; }
            public string GivenName            { get; set; }
            public string Surname              { get; set; }
            public string DistinguishedName    { get; set; }
        
            /// <summary>
            /// UserPrincipalName is used only when SamAccountName is null; an empty SamAccountName
            /// still wins. For example, DisplayName "Anna Berger" with SamAccountName "aberger"
            /// gives "Anna Berger (aberger)".
            /// </summary>
            public override string ToString() =>
                $"{DisplayName} ({SamAccountName ?? UserPrincipalName})";
        }
    }
}
