/*
 * A contract for directory users and groups. It covers tenant details; listing, searching,
 * creating, updating and deleting users; and looking up a user's groups by e-mail, either as GUIDs
 * or as display names. It also covers finding and creating groups, and resolving groups to their
 * users, with a flag for members in sub-groups. Results use the JSON-shaped types of this
 * namespace.
 */
using System;
using System.Collections.Generic;

namespace Briretro.IL
{
    public interface IAzureAD
    {
        TenantDetails GetTenantDetails();

        IEnumerable<UserDetails> GetAllUsers();

        void CreateUser(string displayName, string email, string department, string password, string userPrincipalName);

        UserDetails GetUser(string memberEmail);

        void UpdateUser(string displayName, string email, string department, string password, string userPrincipalName);

        void DeleteUser(string userPrincipalName);

        IEnumerable<Guid> GetUsersGroupIDs(string email);

        IEnumerable<Group> GetGroups();

        List<string> GetUsersGroupDisplayName(string email);

        IEnumerable<UserDetails> SearchForUsers(string searchTerm);

        IEnumerable<Group> SearchForGroups(string searchTerm);

        Group GetGroup(string groupName);

        Group CreateGroup(string groupName, string displayName);

        IEnumerable<GroupWithUsers> GetGroupUsers(IEnumerable<Guid> groupIds, bool resolveMembersInSubGroups = false);

        List<UserDetails> GetUsers(IEnumerable<string> loginNames);
    }
}
