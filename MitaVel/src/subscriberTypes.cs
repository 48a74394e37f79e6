/*
 * Subscriber kinds numbered 0 to 6, followed by aliases. ToString on a shared value may return any
 * of its names.
 */
namespace MitaVel
{
    public enum SubscriberTypes
    {
        USER = 0,
        USERGROUP,
        COMPUTER,
        COMPUTERGROUP,
        USERFOLDER,
        COMPUTERFOLDER,
        ROOT,
        // Names the DAOs and controllers use for the same types.
        User = USER,
        Users = USER,
        UserList = USER,
        UserGroup = USERGROUP,
        /// <summary>
        /// KS_User aliases USERGROUP, not USER, and Folder aliases USERFOLDER, not COMPUTERFOLDER.
        /// </summary>
        KS_User = USERGROUP,
        Computer = COMPUTER,
        Computers = COMPUTER,
        ComputerGroup = COMPUTERGROUP,
        Folder = USERFOLDER,
        computerTreeFolder = COMPUTERFOLDER,
        Root = ROOT
    }
}
