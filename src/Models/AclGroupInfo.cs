/*
 * Holds one ACL group's name, its member account names, its rights and the name of the ACL it
 * links to, with member edits that keep names non-blank and unique.
 */
using System.Collections.ObjectModel;

namespace GarteRo.Models
{
    /// <summary>
    /// Model representing an ACL Group in MTA:SA acl.xml
    /// Groups contain lists of accounts (members) and are linked to ACLs
    /// </summary>
    public class AclGroupInfo
    {
        private string _name = "";
        private ObservableCollection<string> _members = new ObservableCollection<string>();
        private ObservableCollection<AclRightInfo> _rights = new ObservableCollection<AclRightInfo>();
        private string _linkedAcl = "";

        public string Name { get => _name; set => _name = value; }
        public ObservableCollection<string> Members { get => _members; set => _members = value; }
        public ObservableCollection<AclRightInfo> Rights { get => _rights; set => _rights = value; }
        public string LinkedAclName { get => _linkedAcl; set => _linkedAcl = value; }
        /// <summary>
        /// Reads the current collection, so it follows any replacement assigned through Members.
        /// </summary>
        public int MemberCount => _members.Count;

        public AclGroupInfo() { }

        public AclGroupInfo(string name)
        {
            _name = name;
        }

        public void AddMember(string memberName)
        {
            // Blank or whitespace names and names already present are skipped, so adding "admin"
            // twice leaves one entry.
            if (!string.IsNullOrWhiteSpace(memberName) && !_members.Contains(memberName))
                _members.Add(memberName);
        }

        public void RemoveMember(string memberName)
        {
            if (_members.Contains(memberName))
                _members.Remove(memberName);
        }

        /// <summary>
        /// For a group "Admin" with three members this gives "Admin (3 members)".
        /// </summary>
        public override string ToString() => $"{Name} ({MemberCount} members)";
    }
}
