// Stand-in for the upgrade server: it lists and hands out the files of the folder named by its first argument.
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Zalvinor.China.iCUBE.UpgradeServer
{
    class Program
    {
        static void Main(string[] args)
        {
            string folder = args[0];
            WebApplication app = WebApplication.Create(args.Skip(1).ToArray());

            app.MapGet("/api/UpgradeList/", (string systemName, string upgradeModule) =>
            {
                var rows = new DirectoryInfo(Path.Combine(folder, systemName, upgradeModule)).GetFiles().Select(fi => new
                {
                    FILE_NAME = fi.Name,
                    FILE_LAST_WRITE_TIME = fi.LastWriteTimeUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
                });
                return Results.Json(new { UpgradeList = rows }, new JsonSerializerOptions());
            });

            app.MapGet("/api/UpgradeFileDownload/", (string systemName, string folderName, string fileName) =>
            {
                string filePath = Path.GetFullPath(Path.Combine(folder, systemName, folderName, fileName));
                if (!File.Exists(filePath)) return Results.NotFound();
                return Results.File(filePath, "application/octet-stream");
            });

            app.Run();
        }
    }
}
