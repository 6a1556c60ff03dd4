namespace WibuKey
{
    /// <summary>
    ///	This class is for internal use only. 
    /// </summary>
    public class CONTROLPANEL_FLAGS
    {
        public const uint PAGE_CONTENTS = 0x00000001;
        public const uint PAGE_TEST = 0x00000002;
        public const uint PAGE_CONTEXT = 0x00000004;
        public const uint PAGE_UPDATE = 0x00000008;
        public const uint PAGE_SETTINGS = 0x00000010;
        public const uint PAGE_INSTALL = 0x00000020;
        public const uint PAGE_DIAGNOSIS = 0x00000040;
        public const uint PAGE_INFO = 0x00000080;
        public const uint PAGE_SERVER = 0x00000100;
        public const uint PAGE_CLIENT = 0x00000200;
        public const uint PAGE_ALL = 0x80000000;
    }

    public class WibukeyControlPanel
    {
        private DllImports DllCaller;

        public WibukeyControlPanel()
        {
            if (DllImports.Is32Bit)
            {
                DllCaller = new Dll32();
            }
            else if (DllImports.Is64Bit)
            {
                DllCaller = new Dll64();
            }
        }

        /// <summary>
        /// Opens the CodeMeter Control Center using the pages specified in Pages.
        /// </summary>
        /// <param name="Pages">specifies one or more pages of the CodeMeter Control
        /// Center</param>
        /// <param name="StartPages">specifies which page you want to access first</param>
        public void ShowCplPage(uint Pages, uint StartPages)
        {
            DllCaller.ShowControlPanel(Pages, (int)StartPages);
        }
        /// <summary>
        /// Opens the CodeMeter Control Center using all pages.
        /// </summary>
        public void ShowAllPages()
        {
            DllCaller.ShowControlPanel((uint)CONTROLPANEL_FLAGS.PAGE_ALL, (int)CONTROLPANEL_FLAGS.PAGE_CONTENTS);
        }
    }
}
