/*
 * A principal record with an integer key, login and display names, e-mail and an optional group
 * GUID.
 */
using System;

namespace Briretro.DAL.EF.DAL
{
    public class Principal
    {
        public int PrincipalID { get; set; }

        public string LoginName { get; set; }

        public string DisplayName { get; set; }

        public string Email { get; set; }

        public Guid? GroupId { get; set; }
    }
}
