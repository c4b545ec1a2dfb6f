/*
 * A plain data holder pairing one list title with a list of UserManualPage rows.
 */
using System.Collections.Generic;

namespace Manual.Models
{
    public class ComplianceReport
    {
        public string DocumentLibraryListTitle { get; set; }

        public List<UserManualPage> UserManualPages { get; set; }
    }
}
