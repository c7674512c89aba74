/*
 * Loads a server's mods/deathmatch/acl.xml into observable group, member and right view models for
 * WPF binding, and writes edits back to the same file. A load parses the file into _doc, builds
 * one AclGroupViewModel per top-level group element with its object and acl children as members,
 * then attaches rights from top-level acl blocks whose name equals a group's name. Edits change
 * the view models, and for some also the XML elements they wrap, and most then call
 * SaveAclToXmlAsync, which rebuilds the document root from the view models and writes it through a
 * temporary file. The nested group and member view models reach back into the outer instance's
 * _doc, _aclGroups and save method. The _loadFailed flag links load and save: after a failed read,
 * saves do nothing until a later load resets it.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Linq;
using GarteRo.Commands;
using GarteRo.Models;

namespace GarteRo.ViewModels
{
    public class AclControlViewModel : ViewModelBase
    {
        public ICommand AddGroupCommand { get; }
        public ICommand DeleteGroupCommand { get; }
        public ICommand AddMemberCommand { get; }
        public ICommand RemoveMemberCommand { get; }
        /// <summary>
        /// Running this reloads the file and rebuilds every group from it, so view-model edits that
        /// were never saved are dropped.
        /// </summary>
        public ICommand LoadAclCommand { get; }
        public ICommand SaveAclCommand { get; }
        public ICommand ToggleRightCommand { get; }
        /// <summary>
        /// Held around the parse of acl.xml and the assignment of its result to _doc in
        /// LoadAclFromXmlAsync.
        /// </summary>
        private readonly object _fileLock = new();
        private ObservableCollection<AclGroupViewModel> _aclGroups = new();
        private string _installationPath = string.Empty;
        /// <summary>
        /// The parsed acl.xml, or a document that AddGroup creates when none is loaded; null until
        /// one of these happens. Each save replaces its root, so XElements that view models took
        /// from an earlier root are no longer inside it afterwards.
        /// </summary>
        private XDocument? _doc;
        // Set when acl.xml exists but could not be read, so that no save replaces it with the
        // empty list shown.
        private bool _loadFailed;
        private AclGroupViewModel? _selectedGroup;
        private AclMemberViewModel? _selectedMember;

        /// <summary>
        /// Initializes the ACL control view model and loads ACL data. 
        /// Defaults to looking under mods/deathmatch/acl.xml within the configured server path.
        /// </summary>
        public AclControlViewModel(string? installationPath = null)
        {
            // An explicit path is normalised to its Server folder; otherwise one of the two
            // default locations below is chosen.
            if (!string.IsNullOrEmpty(installationPath))
            {
                _installationPath = EnsureServerFolderPath(installationPath);
            }
            else
            {
                // Try the application folder first, then fall back to the user's application data folder
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string defaultUserDir = Path.Combine(appDataPath, "GarteRo");
                string? binDir = AppDomain.CurrentDomain.BaseDirectory;
                // The application folder is checked first. If acl.xml is not found there, the
                // ApplicationData\GarteRo\Server path is used, whether or not a file exists at
                // that location.
                string defaultBinServerPath = EnsureServerFolderPath(binDir ?? string.Empty);
                
                // Both candidates use the same mods/deathmatch/acl.xml layout that load and save
                // build from ServerRootPath, so the choice here decides which file later calls
                // read and write.
                string binAclPath = Path.Combine(defaultBinServerPath, "mods", "deathmatch", "acl.xml");
                string userAclPath = Path.Combine(EnsureServerFolderPath(defaultUserDir), "mods", "deathmatch", "acl.xml");
                
                // Prioritize: binDir, then user dir
                if (File.Exists(binAclPath))
                    _installationPath = defaultBinServerPath;
                else if (File.Exists(userAclPath))
                    _installationPath = EnsureServerFolderPath(defaultUserDir);
                else
                    _installationPath = EnsureServerFolderPath(defaultUserDir); // standard location for new users
            }
            // Each command only forwards to a method of this class; checks on the current
            // selection happen inside those methods.
            AddGroupCommand = new RelayCommand(() =>
            {
                AddGroup();
            });
            DeleteGroupCommand = new RelayCommand(() =>
            {
                DeleteGroup();
            });
            AddMemberCommand = new RelayCommand(() =>
            {
                AddMember();
            });
            RemoveMemberCommand = new RelayCommand(() =>
            {
                RemoveMember();
            });
            // The load catches and shows its own errors, so awaiting it here does not pass an
            // exception back through the command.
            LoadAclCommand = new RelayCommand(async () =>
            {
                await LoadAclFromXmlAsync();
            });
            SaveAclCommand = new RelayCommand(async () =>
            {
                await SaveAclToXmlAsync();
            });
            // The typed command receives the bound AclRightInfo as its parameter; ToggleRight
            // ignores a null one.
            ToggleRightCommand = new RelayCommand<AclRightInfo>(r =>
            {
                ToggleRight(r);
            });
            // Fire-and-forget startup load (non-blocking)
            _ = LoadAclFromXmlAsync();
        }

        /// <summary>
        /// The ACL group currently selected in the UI.
        /// </summary>
        public AclGroupViewModel? SelectedGroup
        {
            // DeleteGroup, AddMember, RemoveMember and ToggleRight act on whichever group is held
            // here; a successful load sets it to the first group.
            get => _selectedGroup;
            set
            {
                _selectedGroup = value;
                RaisePropertyChanged(nameof(SelectedGroup));
            }
        }

        /// <summary>
        /// Collection of ACL groups displayed in the UI.
        /// </summary>
        public ObservableCollection<AclGroupViewModel> AclGroups
        {
            get => _aclGroups;
            set
            {
                // Replacing the whole collection notifies bindings; the load and edit methods
                // instead change the existing collection in place.
                _aclGroups = value;
                RaisePropertyChanged(nameof(AclGroups));
            }
        }

        /// <summary>
        /// Switches to another server folder and reloads from it. A blank path leaves
        /// _installationPath empty, so no load runs, the groups from the previous path stay listed,
        /// and saves return early.
        /// </summary>
        public void SetInstallationPath(string path)
        {
            _installationPath = EnsureServerFolderPath(path);
            if (!string.IsNullOrEmpty(_installationPath))
            {
                _ = LoadAclFromXmlAsync();
            }
        }

        /// <summary>
        /// Every assignment to _installationPath comes from EnsureServerFolderPath, which returns a
        /// non-null string.
        /// </summary>
        public string ServerRootPath => _installationPath ?? string.Empty;

        /// <summary>
        /// Resolves ACL base folder into MTA server directory (*/Server).
        /// Accepts either installation root or already-nested server path.
        /// </summary>
        private static string EnsureServerFolderPath(string basePath)
        {
            // Blank input maps to an empty string, which SetInstallationPath, load and save treat
            // as no path configured.
            if (string.IsNullOrWhiteSpace(basePath))
                return string.Empty;

            // GetFullPath resolves a relative path against the current directory. Trimming
            // trailing separators lets the last-segment test see the folder name:
            // C:\Games\srv\server\ becomes C:\Games\srv\server and is returned with its own
            // casing, while C:\Games\srv becomes C:\Games\srv\Server.
            string normalized = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Check if the path itself is already the Server folder (case-insensitive)
            if (string.Equals(Path.GetFileName(normalized), "Server", StringComparison.OrdinalIgnoreCase))
                return normalized;
            // Check if it ends with a Server segment
            if (normalized.EndsWith(Path.DirectorySeparatorChar + "Server", StringComparison.OrdinalIgnoreCase) ||
                normalized.EndsWith(Path.AltDirectorySeparatorChar + "Server", StringComparison.OrdinalIgnoreCase))
                return normalized;
            // Add Server segment
            return Path.Combine(normalized, "Server");
        }

        public AclMemberViewModel? SelectedMember
        {
            get => _selectedMember;
            set
            {
                _selectedMember = value;
                RaisePropertyChanged(nameof(SelectedMember));
            }
        }

        /// <summary>
        /// Loads ACL groups and their members from the installation's acl.xml file.
        /// </summary>
        private async Task LoadAclFromXmlAsync()
        {
            try
            {
                // With no path there is nothing to read, and the group list is left as it was.
                if (string.IsNullOrEmpty(_installationPath))
                    return;

                // Reset before reading so that a load that succeeds re-enables saving after an
                // earlier failure.
                _loadFailed = false;
                string filePath = System.IO.Path.Combine(ServerRootPath, "mods", "deathmatch", "acl.xml");
                // A missing file is not treated as an error: the list is emptied without a message
                // and _loadFailed stays false.
                if (!File.Exists(filePath))
                {
                    // Dispatcher.Invoke runs the change on the UI thread and waits for it, because
                    // WPF bindings expect a bound ObservableCollection to be changed on its own
                    // thread.
                    Application.Current.Dispatcher.Invoke(() => AclGroups.Clear());
                    return;
                }

                lock (_fileLock)
                {
                    try
                    {
                        // Any XmlException, or any other load error caught by the outer handler,
                        // is shown and leaves an empty group list that is never saved.
                        _doc = XDocument.Load(filePath);
                    }
                    catch (XmlException ex)
                    {
                        // The assignment to _doc never completed, so _doc still holds whatever an
                        // earlier load or AddGroup left there.
                        _loadFailed = true;
                        System.Windows.MessageBox.Show($"Failed to load acl.xml: {ex.Message}\nThe file is left unchanged.", "ACL", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        Application.Current.Dispatcher.Invoke(() => AclGroups.Clear());
                        return;
                    }
                }

                XElement? root = _doc?.Root;
                // Only a root named acl or aclroot is accepted; any other root empties the list
                // without showing a message.
                if (root == null || (root.Name.LocalName != "acl" && root.Name.LocalName != "aclroot"))
                {
                    Application.Current.Dispatcher.Invoke(() => AclGroups.Clear());
                    return;
                }

                // Every path through a load ends with an emptied list; from here the groups are
                // appended one at a time as they are built.
                Application.Current.Dispatcher.Invoke(() => AclGroups.Clear());

                // Load groups from <group> elements
                foreach (var groupEl in root.Elements("group"))
                {
                    // A group with no name attribute gets an empty name, and groups with duplicate
                    // names are kept as separate entries.
                    string groupName = groupEl.Attribute("name")?.Value ?? string.Empty;
                    var groupVm = new AclGroupViewModel(groupName, groupEl, this);

                    // Load members from child <object> or <acl> elements
                    foreach (var child in groupEl.Elements())
                    {
                        // Only object and acl children become members. Other children of a group
                        // are not shown, and the save does not write them back because it rebuilds
                        // each group element from its members.
                        if (child.Name.LocalName == "object" || child.Name.LocalName == "acl")
                        {
                            string memberName = child.Attribute("name")?.Value ?? string.Empty;
                            // The member keeps a reference to its element so the save can reuse
                            // the tag: an acl child is written back as acl, not as object.
                            groupVm.Members.Add(new AclMemberViewModel(memberName, child, groupVm));
                        }
                    }

                    Application.Current.Dispatcher.Invoke(() => _aclGroups.Add(groupVm));
                }

                // Load rights from <acl> elements (matching members by name)
                foreach (var aclGroupEl in root.Elements("acl").Where(e => e.Parent == root))
                {
                    string? aclName = aclGroupEl.Attribute("name")?.Value;
                    if (string.IsNullOrEmpty(aclName))
                        continue;

                    // The block is attached to the first group with exactly this case-sensitive
                    // name. A block named after no group gets no view model here and is only
                    // copied through as it stands on save.
                    var groupVm = _aclGroups.FirstOrDefault(g => g.Name == aclName);
                    if (groupVm == null)
                        continue;

                    // Clearing first means that when two top-level blocks share a name, the later
                    // block's rights replace the earlier block's rights.
                    groupVm.Rights.Clear();
                    foreach (var rightEl in aclGroupEl.Elements("right"))
                    {
                        string rightName = rightEl.Attribute("name")?.Value ?? string.Empty;
                        string rightType = rightEl.Attribute("type")?.Value ?? string.Empty;
                        // Only the text true, in any casing, grants access: TRUE reads as true,
                        // while a missing attribute, yes or 1 all read as false.
                        bool access = (rightEl.Attribute("access")?.Value ?? "false").ToLowerInvariant() == "true";
                        groupVm.Rights.Add(new AclRightInfo(rightName, rightType, access));
                    }
                }

                RaisePropertyChanged(nameof(AclGroups));
                // Selecting the first group gives the rights and member views something to show
                // right after loading.
                if (_aclGroups.Count > 0)
                    SelectedGroup = _aclGroups[0];
            }
            catch (Exception ex)
            {
                // Any other failure, such as an I/O or access error while reading, also blocks
                // saves and shows the same message.
                _loadFailed = true;
                System.Windows.MessageBox.Show($"Failed to load acl.xml: {ex.Message}\nThe file is left unchanged.", "ACL", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                Application.Current.Dispatcher.Invoke(() => AclGroups.Clear());
            }
        }

        /// <summary>
        /// Saves the current ACL groups (and their members/rights) back to the installation's acl.xml file.
        /// </summary>
        private async Task SaveAclToXmlAsync()
        {
            try
            {
                // Nothing is written before a parse or AddGroup has produced _doc, after a failed
                // read, or while no path is set.
                if (_doc == null || _loadFailed || string.IsNullOrEmpty(_installationPath))
                    return;

                string filePath = System.IO.Path.Combine(ServerRootPath, "mods", "deathmatch", "acl.xml");
                // Ensure directory exists before writing
                string? dir = System.IO.Path.GetDirectoryName(filePath);
                // A failure to create the folder is ignored here; the FileStream open further down
                // then fails, and the outer handler reports it.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    try { Directory.CreateDirectory(dir); } catch { }
                }

                // The file is rebuilt from _aclGroups rather than from _doc. Top-level elements
                // other than group and acl, and any acl block whose group has no rights, are not
                // carried over into the new file; acl blocks named after no group are.
                var newAclRoot = new XElement(_doc.Root?.Name ?? "acl");

                // Add all groups with their members and matching <acl> blocks
                foreach (var group in _aclGroups)
                {
                    // Group element with name attribute
                    var groupEl = new XElement("group", new XAttribute("name", group.Name));
                    foreach (var member in group.Members)
                    {
                        // Reusing the original tag keeps acl-type members as acl elements; the new
                        // element carries only the name attribute.
                        string memberTag = member.OriginalElement?.Name.LocalName ?? "object";
                        var memberEl = new XElement(memberTag, new XAttribute("name", member.Name));
                        groupEl.Add(memberEl);
                    }
                    newAclRoot.Add(groupEl);

                    // Add matching <acl> block with rights
                    if (group.Rights.Any())
                    {
                        // Rights are written in list order into a block named after the group: a
                        // right with Access true gets access="true", and a null Type is written as
                        // an empty type attribute.
                        var aclEl = new XElement("acl", new XAttribute("name", group.Name));
                        foreach (var right in group.Rights)
                        {
                            aclEl.Add(new XElement("right",
                                new XAttribute("name", right.Name),
                                new XAttribute("type", right.Type ?? string.Empty),
                                new XAttribute("access", right.Access ? "true" : "false")));
                        }
                        newAclRoot.Add(aclEl);
                    }
                }

                // Groups usually reference acl blocks by other names (Everyone uses Default), so
                // those blocks are copied over as they stand.
                foreach (var aclEl in _doc.Root?.Elements("acl") ?? Enumerable.Empty<XElement>())
                {
                    // Names are compared case-sensitively, so a block named default beside a group
                    // named Default counts as unmatched and is copied. The copy is a deep clone,
                    // so the new root shares no nodes with the old root it is about to replace.
                    if (!_aclGroups.Any(g => g.Name == aclEl.Attribute("name")?.Value))
                        newAclRoot.Add(new XElement(aclEl));
                }

                // Replacing only the root keeps the declaration and any other nodes _doc holds
                // outside the root. After this point, elements held by existing view models belong
                // to the detached old root, so later edits to them do not reach _doc; each save
                // rebuilds the file from the view models instead.
                if (_doc.Root != null)
                    _doc.Root.ReplaceWith(newAclRoot);
                else
                    _doc.Add(newAclRoot);

                // Write to temp file first, then atomically replace to avoid partial writes
                string tempPath = filePath + ".tmp";
                // FileShare.None keeps other processes out of the temp file while it is written,
                // and leaving the using block closes the handle before File.Move needs the file.
                using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    _doc.Save(fs);
                    await fs.FlushAsync();
                }
                // If an earlier step throws, acl.xml.tmp can be left behind; FileMode.Create
                // truncates it on the next save.
                File.Move(tempPath, filePath, overwrite: true);

                // Report the save on the dashboard console
                try
                {
                    // The dashboard is reached through the main window's DataContext; when that is
                    // not a MainDashboardViewModel, no log line is written.
                    var main = Application.Current?.MainWindow?.DataContext as MainDashboardViewModel;
                    main?.LogToConsole("Changes successfully saved to acl.xml");
                }
                catch (Exception)
                {
                    // swallow any logging issues
                }
            }
            catch (Exception ex)
            {
                // Errors are shown but not rethrown, so callers that discard the task never
                // receive them. _doc may already hold the rebuilt root even when writing the file
                // failed.
                System.Windows.MessageBox.Show($"Failed to save acl.xml: {ex.Message}", "ACL", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// One member of a group. Name is the value that gets saved, EditName is the text bound
        /// while renaming, and OriginalElement is the XML child the member was read from or created
        /// for.
        /// </summary>
        public class AclMemberViewModel : ViewModelBase
        {
            public XElement OriginalElement { get; }
            public AclGroupViewModel Parent { get; }

            private string _name = string.Empty;
            private bool _isEditing = false;
            private string _editName = string.Empty;

            public AclMemberViewModel(string name, XElement element, AclGroupViewModel parent)
            {
                _name = name;
                _editName = name;
                OriginalElement = element;
                Parent = parent;
                // Starting an edit copies the current name into EditName, which throws away text
                // left over from an earlier attempt.
                StartEditCommand = new RelayCommand(() =>
                {
                    IsEditing = true;
                    EditName = Name;
                });
                CommitEditCommand = new RelayCommand(() =>
                {
                    Commit();
                });
                CancelEditCommand = new RelayCommand(() =>
                {
                    // Cancelling restores EditName, so the next edit starts from the saved name.
                    IsEditing = false;
                    EditName = Name;
                });
            }

            public string Name
            {
                get => _name;
                set
                {
                    _name = value;
                    RaisePropertyChanged(nameof(Name));
                }
            }

            public string EditName
            {
                get => _editName;
                set
                {
                    _editName = value;
                    RaisePropertyChanged(nameof(EditName));
                }
            }

            public bool IsEditing
            {
                get => _isEditing;
                set
                {
                    _isEditing = value;
                    RaisePropertyChanged(nameof(IsEditing));
                }
            }

            public ICommand StartEditCommand { get; }
            public ICommand CommitEditCommand { get; }
            public ICommand CancelEditCommand { get; }

            /// <summary>
            /// Validates and applies the edited member name.
            /// </summary>
            public void Commit()
            {
                // A blank entry ends the edit and keeps the old name instead of showing an error.
                if (string.IsNullOrWhiteSpace(EditName))
                {
                    EditName = Name;
                    IsEditing = false;
                    return;
                }

                // On a clash, IsEditing stays true so the user can correct the name. The
                // comparison is case-sensitive and limited to this group, so user.Bob and user.bob
                // can both exist.
                if (Parent.Members.Any(m => m != this && m.Name == EditName))
                {
                    System.Windows.MessageBox.Show("Member name already exists in this group.", "ACL", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                Name = EditName;
                // The element is renamed too, although the save builds each member's element from
                // Name.
                OriginalElement?.SetAttributeValue("name", Name);
                IsEditing = false;

                // Save to XML using the async helper (fire-and-forget with exception protection)
                if (Parent._parentVm != null)
                    _ = Parent._parentVm.SaveAclToXmlAsync();
            }
        }

        /// <summary>
        /// Holds a group's members and the rights of the top-level acl block that bears its name.
        /// _parentVm gives Commit access to the owning instance's group list, document and save.
        /// </summary>
        public class AclGroupViewModel : ViewModelBase
        {
            public XElement OriginalElement { get; }
            internal readonly AclControlViewModel? _parentVm;
            public ObservableCollection<AclMemberViewModel> Members { get; } = new();
            public ObservableCollection<AclRightInfo> Rights { get; } = new();

            private string _name = string.Empty;
            private bool _isEditing = false;
            private string _editName = string.Empty;

            public AclGroupViewModel(string name, XElement element, AclControlViewModel parentVm)
            {
                _name = name;
                _editName = name;
                OriginalElement = element;
                _parentVm = parentVm;
                StartEditCommand = new RelayCommand(() =>
                {
                    IsEditing = true;
                    EditName = Name;
                });
                CommitEditCommand = new RelayCommand(() =>
                {
                    Commit();
                });
                CancelEditCommand = new RelayCommand(() =>
                {
                    IsEditing = false;
                    EditName = Name;
                });
            }

            public string Name
            {
                get => _name;
                set
                {
                    _name = value;
                    RaisePropertyChanged(nameof(Name));
                }
            }

            public string EditName
            {
                get => _editName;
                set
                {
                    _editName = value;
                    RaisePropertyChanged(nameof(EditName));
                }
            }

            public bool IsEditing
            {
                get => _isEditing;
                set
                {
                    _isEditing = value;
                    RaisePropertyChanged(nameof(IsEditing));
                }
            }

            public ICommand StartEditCommand { get; }
            public ICommand CommitEditCommand { get; }
            public ICommand CancelEditCommand { get; }

            /// <summary>
            /// Validates and applies the edited group name, updating both the group element
            /// and any matching top-level acl block in the source document.
            /// </summary>
            public void Commit()
            {
                // A blank entry ends the edit and keeps the old name.
                if (string.IsNullOrWhiteSpace(EditName))
                {
                    EditName = Name;
                    IsEditing = false;
                    return;
                }

                // Names must be unique across groups because rights are matched to groups by name:
                // with two equal names, a reload would give both blocks to the first group, the
                // later block replacing the earlier one, and leave the second group with no
                // rights.
                if (_parentVm._aclGroups.Any(g => g != this && g.Name == EditName))
                {
                    System.Windows.MessageBox.Show("Group name already exists.", "ACL", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                // The old name is kept because the acl block below is found by it after Name has
                // changed.
                string oldName = Name;
                Name = EditName;
                if (OriginalElement != null)
                    OriginalElement.SetAttributeValue("name", Name);

                // Update the matching <acl> block too (only direct children of root)
                XElement? root = _parentVm._doc?.Root;
                if (root != null)
                {
                    // Renaming the block keeps it matched to this group. Without this, a save
                    // would copy the old-named block as unmatched and also write a new block under
                    // the new name.
                    XElement? aclEl = root.Elements("acl")
                        .FirstOrDefault(a => a.Attribute("name")?.Value == oldName && a.Parent == root);
                    if (aclEl != null)
                        aclEl.SetAttributeValue("name", Name);
                }

                IsEditing = false;
                // The rename is saved at once, unlike the new-group step in AddGroup, which waits
                // for this commit.
                _ = _parentVm.SaveAclToXmlAsync();
            }
        }

        /// <summary>
        /// Adds a member to the specified ACL group and persists the change.
        /// </summary>
        public void AddMemberToGroup(string groupName, string memberName)
        {
            // The first group with this exact name is used, and the call returns silently if there
            // is none. The member name is not checked for duplicates, as it is when renaming.
            var group = _aclGroups.FirstOrDefault(x => x.Name == groupName);
            if (group == null) return;
            var newEl = new XElement("object", new XAttribute("name", memberName));
            group.OriginalElement?.Add(newEl);
            var mvm = new AclMemberViewModel(memberName, newEl, group);
            Application.Current.Dispatcher.Invoke(() => group.Members.Add(mvm));
            _ = SaveAclToXmlAsync();
        }

        /// <summary>
        /// Removes a member from the specified ACL group and persists the change.
        /// </summary>
        public void RemoveMemberFromGroup(string groupName, string memberName)
        {
            var group = _aclGroups.FirstOrDefault(x => x.Name == groupName);
            if (group == null) return;
            // Only the first member with this name is removed.
            var member = group.Members.FirstOrDefault(x => x.Name == memberName);
            if (member == null) return;
            member.OriginalElement?.Remove();
            // Invoke returns the result of Remove, which is discarded.
            _ = Application.Current.Dispatcher.Invoke(() => group.Members.Remove(member));
            _ = SaveAclToXmlAsync();
        }

        private void AddGroup()
        {
            // The suffix counts up from 1: with NewGroup and NewGroup1 taken, the loop tries
            // NewGroup, then NewGroup1, and settles on NewGroup2.
            string baseName = "NewGroup";
            string name = baseName;
            int i = 1;
            while (_aclGroups.Any(g => g.Name == name))
            {
                name = baseName + i;
                i++;
            }
            // Without a loaded document a fresh acl root is made and wrapped in a new XDocument
            // below, so later saves have a document to write; after a failed read, _loadFailed
            // still blocks them.
            var root = _doc?.Root ?? new XElement("acl");
            // The new group starts with one acl child named after itself, which becomes its first
            // member; because of that tag, the save writes it back as an acl member.
            var groupEl = new XElement("group",
                new XAttribute("name", name),
                new XElement("acl", new XAttribute("name", name))
            );
            root.Add(groupEl);
            if (_doc?.Root == null)
                _doc = new XDocument(root);
            var gvm = new AclGroupViewModel(name, groupEl, this);
            gvm.Members.Add(new AclMemberViewModel(name, groupEl.Element("acl")!, gvm));
            // The group opens in rename mode, and nothing is saved until that rename is committed
            // or another change triggers a save.
            gvm.IsEditing = true;
            Application.Current.Dispatcher.Invoke(() => _aclGroups.Add(gvm));
            SelectedGroup = gvm;
            RaisePropertyChanged(nameof(AclGroups));
        }

        private void DeleteGroup()
        {
            if (SelectedGroup == null) return;
            // Only the group element is removed here. Its top-level acl block remains in _doc and
            // is kept by the save like any acl block that no group is named after.
            SelectedGroup.OriginalElement?.Remove();
            // Invoke runs synchronously, so the lambda reads SelectedGroup before the next line
            // sets it to null.
            _ = Application.Current.Dispatcher.Invoke(() => _aclGroups.Remove(SelectedGroup));
            SelectedGroup = null;
            RaisePropertyChanged(nameof(AclGroups));
            _ = SaveAclToXmlAsync();
        }

        private void AddMember()
        {
            if (SelectedGroup == null) return;
            // Names are tried in the order user.NewPlayer, user.NewPlayer1, user.NewPlayer2 and so
            // on, checked only against the selected group.
            string baseMemberName = "user.NewPlayer";
            string candidate = baseMemberName;
            int i = 1;
            while (SelectedGroup.Members.Any(m => m.Name == candidate))
            {
                candidate = baseMemberName + i;
                i++;
            }
            var newEl = new XElement("object", new XAttribute("name", candidate));
            SelectedGroup.OriginalElement?.Add(newEl);
            var mvm = new AclMemberViewModel(candidate, newEl, SelectedGroup);
            Application.Current.Dispatcher.Invoke(() => SelectedGroup.Members.Add(mvm));
            // As in AddGroup, the member opens in rename mode and is saved by its commit, not
            // here.
            mvm.IsEditing = true;
            SelectedMember = mvm;
            RaisePropertyChanged(nameof(AclGroups));
        }

        private void RemoveMember()
        {
            if (SelectedGroup == null || SelectedMember == null) return;
            SelectedMember.OriginalElement?.Remove();
            // The lambda runs before SelectedMember is cleared on the next line, because Invoke
            // waits for it to finish.
            _ = Application.Current.Dispatcher.Invoke(() => SelectedGroup.Members.Remove(SelectedMember));
            SelectedMember = null;
            RaisePropertyChanged(nameof(AclGroups));
            _ = SaveAclToXmlAsync();
        }

        private void ToggleRight(AclRightInfo? right)
        {
            if (right == null) return;
            if (SelectedGroup == null) return;
            // The right is flipped in place; the save writes the rights of every group, so the
            // change is saved for whichever group lists it.
            right.Access = !right.Access;

            RaisePropertyChanged(nameof(AclGroups));
            _ = SaveAclToXmlAsync();
        }
    }
}
