using System;

namespace Briretro.BLL.Attributes
{
    /// <summary>
    /// Names the module and the version of the API that a controller belongs to.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class APIVersionAttribute : Attribute
    {
        public APIVersionAttribute(string module, string version, bool isPublic = false, string description = "", string[] scopes = null)
        {
            Module = module;
            Version = version;
            IsPublic = isPublic;
            Description = description;
            Scopes = scopes;
        }

        public string Module { get; }

        public string Version { get; }

        public bool IsPublic { get; }

        public string Description { get; }

        public string[] Scopes { get; }
    }
}
