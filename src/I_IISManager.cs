#region

using System.DirectoryServices;
using System.Security.Principal;
using Microsoft.Web.Administration;
using Microsoft.Win32;
using WinUtilities;

#endregion

namespace Installer.InstallTools
{
    /// <summary>
    /// Contract for preparing a web application on the local IIS server; each method reports
    /// success as a bool rather than throwing, so callers must check the result.
    /// </summary>
    public interface I_IISManager
    {
        /// <summary>
        ///     Tạo ứng dụng trên IIS
        /// </summary>
        bool CreateVirtualDirectory(string nameDirectory, string realPath, string defaultDoc);

        /// <summary>
        ///     Xóa ứng dụng VirtualDirectory trong IIS
        /// </summary>
        bool DeleteVirtualDirectory(string nameDirectory);

        /// <summary>
        ///     Thêm website vào vùng tin cậy trong ie setting
        /// </summary>
        bool AddSitesToSecurityConfigZone(string websiteUrl);
    }
}
