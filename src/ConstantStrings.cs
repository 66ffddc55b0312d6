namespace BTD200FirmwareUpdate
{
    /// <summary>
    /// Names of the commands and modules, for the response list and the logs. An id the program
    /// gives no meaning has an empty name.
    /// </summary>
    public static class ConstantStrings
    {
        /// <summary>
        /// Names of the commands this program sends, by command id.
        /// </summary>
        public static readonly string[] TxCommands =
        {
            "", "ACK", "STATUS", "GET STATUS", "", "", "STOP SAMPLING", "START SAMPLING",                       // 0x00
            "", "", "", "", "GET VERSION INFO", "RESET", "", "SET PARAMETER",                                   // 0x08
            "NVOK", "", "", "", "", "", "", "",                                                                 // 0x10
            "", "", "", "", "", "", "", "ENTER BOOTLOADER",                                                     // 0x18
            "", "", "", "", "", "", "", "",                                                                     // 0x20
            "", "", "", "", "", "", "", "",                                                                     // 0x28
            "", "", "", "CONNECT ACCEPT", "CONNECT"                                                             // 0x30
        };

        /// <summary>
        /// Names of the commands this program receives, by the high byte of the command id.
        /// </summary>
        public static readonly string[] RxCommands =
        {
            "", "STATUS REQUEST", "STATUS", "SAMPLING", "SAMPLING", "", "", "COMMAND DONE",                     // 0x00
            "", "", "VERSION INFO", "", "", "", "", "",                                                         // 0x08
            "", "", "", "", "", "", "", "",                                                                     // 0x10
            "", "", "", "", "", "", "", "STATUS",                                                               // 0x18
            "", "CONNECT", "CONNECT ACCEPT"                                                                     // 0x20
        };

        /// <summary>
        /// Names of the modules, by the module number of a status request.
        /// </summary>
        public static readonly string[] ModuleNames =
        {
            "MODULE 0", "MODULE 1", "MODULE 2", "MODULE 3", "MODULE 4", "MODULE 5", "MODULE 6", "MODULE 7"
        };
    }
}
