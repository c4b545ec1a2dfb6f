/*
 * A plain settable record joining one page's id, title, path, version and modified date with a
 * user's name and id and a BasedOnGroupName string.
 */
using System;

namespace Manual.Models
{
    public class UserManualPage
    {
        public string PageId { get; set; }

        public string Title { get; set; }

        public string Path { get; set; }

        public string PageVersion { get; set; }

        public DateTime ModifiedDate { get; set; }

        public string UserName { get; set; }

        public string UserId { get; set; }

        public string BasedOnGroupName { get; set; }
    }
}
