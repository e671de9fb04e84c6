using System;

namespace MineRia
{
    public static class Utilities
    {
        /// <summary>
        /// The machine-wide application data folder.
        /// </summary>
        public static string BaseCommonAppPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        }
    }
}
