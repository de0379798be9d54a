/*
 * Holds eleven on/off rights for one member and moves them between three sources: a fixed preset
 * chosen from a Role, XML attributes, and individual property setters. A caller usually builds an
 * instance from a role or reads it from a stored element, may adjust single flags, and writes it
 * back with WriteToXmlNode. Each flag is stored in XML as "1" or "0", so a written element reads
 * back into the same eleven values. Differ compares two instances flag by flag, for example to see
 * whether a loaded set still matches a role's preset.
 */
using System.Xml;

namespace WELVAVIA.Linux
{
    public class OLNetworkPermissions
    {
        /// <summary>
        /// The first six flags cover managing members, folders and rights; the last five cover
        /// adding, changing and removing items, with the Own pair limited by name to the member's
        /// own items.
        /// </summary>
        bool invite;
        bool uninvite;
        bool addFolder;
        bool removeFolder;
        bool modifyPermissions;
        bool assignRole;
        bool add;
        bool modify;
        bool delete;
        bool modifyOwn;
        bool deleteOwn;
        
        /// <summary>
        /// No assignments are made, so every flag keeps the bool default of false, the same set the
        /// Guest preset gives.
        /// </summary>
        public OLNetworkPermissions()
        {
        }

        /// <summary>
        /// Every branch assigns all eleven flags, so the result depends only on the role and never
        /// on earlier state.
        /// </summary>
        public OLNetworkPermissions(Role role)
        {
            switch (role)
            {
                // Administrator is the only preset that turns on modifyPermissions and assignRole.
                case Role.Administrator:
                    invite = true;
                    uninvite = true;
                    addFolder = true;
                    removeFolder = true;
                    modifyPermissions = true;
                    assignRole = true;
                    add = true;
                    modify = true;
                    delete = true;
                    modifyOwn = true;
                    deleteOwn = true;
                    break;
                // SuperUser gets every item right but no management right; StaticSuperUser below
                // is set the same way.
                case Role.SuperUser:
                    invite = false;
                    uninvite = false;
                    addFolder = false;
                    removeFolder = false;
                    modifyPermissions = false;
                    assignRole = false;
                    add = true;
                    modify = true;
                    delete = true;
                    modifyOwn = true;
                    deleteOwn = true;
                    break;
                // User may add items and change or delete its own, but not other items: modify and
                // delete are false while modifyOwn and deleteOwn are true.
                case Role.User:
                    invite = false;
                    uninvite = false;
                    addFolder = false;
                    removeFolder = false;
                    modifyPermissions = false;
                    assignRole = false;
                    add = true;
                    modify = false;
                    delete = false;
                    modifyOwn = true;
                    deleteOwn = true;
                    break;
                // Guest has no rights at all.
                case Role.Guest:
                    invite = false;
                    uninvite = false;
                    addFolder = false;
                    removeFolder = false;
                    modifyPermissions = false;
                    assignRole = false;
                    add = false;
                    modify = false;
                    delete = false;
                    modifyOwn = false;
                    deleteOwn = false;
                    break;
                // StaticAdministrator matches Administrator except that modifyPermissions and
                // assignRole are false; Owner below is set the same way.
                case Role.StaticAdministrator:
                    invite = true;
                    uninvite = true;
                    addFolder = true;
                    removeFolder = true;
                    modifyPermissions = false;
                    assignRole = false;
                    add = true;
                    modify = true;
                    delete = true;
                    modifyOwn = true;
                    deleteOwn = true;
                    break;
                case Role.StaticSuperUser:
                    invite = false;
                    uninvite = false;
                    addFolder = false;
                    removeFolder = false;
                    modifyPermissions = false;
                    assignRole = false;
                    add = true;
                    modify = true;
                    delete = true;
                    modifyOwn = true;
                    deleteOwn = true;
                    break;
                case Role.Owner:
                    invite = true;
                    uninvite = true;
                    addFolder = true;
                    removeFolder = true;
                    modifyPermissions = false;
                    assignRole = false;
                    add = true;
                    modify = true;
                    delete = true;
                    modifyOwn = true;
                    deleteOwn = true;
                    break;
                // Any other role value falls back to the all-false set, matching Guest.
                default:
                    invite = false;
                    uninvite = false;
                    addFolder = false;
                    removeFolder = false;
                    modifyPermissions = false;
                    assignRole = false;
                    add = false;
                    modify = false;
                    delete = false;
                    modifyOwn = false;
                    deleteOwn = false;
                    break;
            }
        }
        
        /// <summary>
        /// Overwrites all eleven flags from same-named attributes of the node, in the order shown.
        /// </summary>
        public void ReadFromXmlNode(XmlNode node)
        {
            // A null node leaves every current flag as it was.
            if (node == null) return;
            // Only the exact text "1" gives true; "0", "true", "yes" or an empty value all give
            // false. A missing attribute makes GetNamedItem return null, so reading Value throws
            // NullReferenceException and the flags already assigned above it keep their new
            // values.
            invite = (node.Attributes.GetNamedItem("invite").Value == "1") ? true : false;
            uninvite = (node.Attributes.GetNamedItem("uninvite").Value == "1") ? true : false;
            addFolder = (node.Attributes.GetNamedItem("addFolder").Value == "1") ? true : false;
            removeFolder = (node.Attributes.GetNamedItem("removeFolder").Value == "1") ? true : false;
            modifyPermissions = (node.Attributes.GetNamedItem("modifyPermissions").Value == "1") ? true : false;
            assignRole = (node.Attributes.GetNamedItem("assignRole").Value == "1") ? true : false;
            add = (node.Attributes.GetNamedItem("add").Value == "1") ? true : false;
            modify = (node.Attributes.GetNamedItem("modify").Value == "1") ? true : false;
            delete = (node.Attributes.GetNamedItem("delete").Value == "1") ? true : false;
            modifyOwn = (node.Attributes.GetNamedItem("modifyOwn").Value == "1") ? true : false;
            deleteOwn = (node.Attributes.GetNamedItem("deleteOwn").Value == "1") ? true : false;
        }
        
        /// <summary>
        /// Writes all eleven flags as attributes, replacing any of the same name already on the
        /// element, so a later ReadFromXmlNode of this element finds every attribute it needs.
        /// </summary>
        public void WriteToXmlNode(XmlElement node)
        {
            // A null element is skipped without error, and nothing is written.
            if (node == null) return;
            node.SetAttribute("invite", (invite) ? "1" : "0");
            node.SetAttribute("uninvite", (uninvite) ? "1" : "0");
            node.SetAttribute("addFolder", (addFolder) ? "1" : "0");
            node.SetAttribute("removeFolder", (removeFolder) ? "1" : "0");
            node.SetAttribute("modifyPermissions", (modifyPermissions) ? "1" : "0");
            node.SetAttribute("assignRole", (assignRole) ? "1" : "0");
            node.SetAttribute("add", (add) ? "1" : "0");
            node.SetAttribute("modify", (modify) ? "1" : "0");
            node.SetAttribute("delete", (delete) ? "1" : "0");
            node.SetAttribute("modifyOwn", (modifyOwn) ? "1" : "0");
            node.SetAttribute("deleteOwn", (deleteOwn) ? "1" : "0");
        }
        
        /// <summary>
        /// Returns true as soon as one of the eleven flags differs, and false only when all eleven
        /// match. Passing null throws NullReferenceException, because the first comparison reads a
        /// field of the argument.
        /// </summary>
        public bool Differ(OLNetworkPermissions permissions)
        {
            // The || chain stops at the first mismatch; its order does not affect the result,
            // since every flag is checked before false can be returned.
            if (invite != permissions.invite || uninvite != permissions.uninvite || modifyPermissions != permissions.modifyPermissions || assignRole != permissions.assignRole || addFolder != permissions.addFolder || removeFolder != permissions.removeFolder || add != permissions.add || modify != permissions.modify || delete != permissions.delete || modifyOwn != permissions.modifyOwn || deleteOwn != permissions.deleteOwn) return true;
            return false;
        }

        /// <summary>
        /// The setter changes only this flag, and the role passed to the constructor is not kept,
        /// so nothing reapplies a preset afterwards.
        /// </summary>
        public bool InviteAllowed
        {
            get
            {
                return invite;
            }
            set
            {
                invite = value;
            }
        }

        /// <summary>
        /// Read-only and backed by the invite flag, so it always equals InviteAllowed; setting
        /// InviteAllowed to false also turns this off.
        /// </summary>
        public bool ExportDataAllowed
        {
            get
            {
                return invite;
            }
        }

        /// <summary>
        /// Read-only and backed by the uninvite flag, so it always equals UninviteAllowed and
        /// changes whenever that property is set.
        /// </summary>
        public bool DeleteNetworkAllowed
        {
            get
            {
                return uninvite;
            }
        }

        public bool UninviteAllowed
        {
            get
            {
                return uninvite;
            }
            set
            {
                uninvite = value;
            }
        }

        public bool AddFolderAllowed
        {
            get
            {
                return addFolder;
            }
            set
            {
                addFolder = value;
            }
        }

        public bool RemoveFolderAllowed
        {
            get
            {
                return removeFolder;
            }
            set
            {
                removeFolder = value;
            }
        }

        /// <summary>
        /// Among the presets only Administrator turns this on; XML or this setter can give it to
        /// any instance.
        /// </summary>
        public bool ModifyPermissionsAllowed
        {
            get
            {
                return modifyPermissions;
            }
            set
            {
                modifyPermissions = value;
            }
        }

        public bool AssignRoleAllowed
        {
            get
            {
                return assignRole;
            }
            set
            {
                assignRole = value;
            }
        }

        /// <summary>
        /// Adding items is allowed for every preset except Guest and the fallback.
        /// </summary>
        public bool AddAllowed
        {
            get
            {
                return add;
            }
            set
            {
                add = value;
            }
        }

        /// <summary>
        /// Covers items in general; ModifyOwnAllowed is stored separately, so User can have this
        /// false while that one is true.
        /// </summary>
        public bool ModifyAllowed
        {
            get
            {
                return modify;
            }
            set
            {
                modify = value;
            }
        }

        public bool DeleteAllowed
        {
            get
            {
                return delete;
            }
            set
            {
                delete = value;
            }
        }

        /// <summary>
        /// This flag is independent of ModifyAllowed, so setting one does not change the other, and
        /// any combination can be stored.
        /// </summary>
        public bool ModifyOwnAllowed
        {
            get
            {
                return modifyOwn;
            }
            set
            {
                modifyOwn = value;
            }
        }

        public bool DeleteOwnAllowed
        {
            get
            {
                return deleteOwn;
            }
            set
            {
                deleteOwn = value;
            }
        }
    }
}
