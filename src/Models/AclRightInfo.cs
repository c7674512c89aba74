namespace GarteRo.Models
{
    /// <summary>
    /// One right of an acl.xml block; Access is settable because ToggleRight flips it in place.
    /// </summary>
    public class AclRightInfo
    {
        public AclRightInfo(string name, string type, bool access)
        {
            Name = name;
            Type = type;
            Access = access;
        }

        public string Name { get; set; }
        public string Type { get; set; }
        public bool Access { get; set; }
    }
}
