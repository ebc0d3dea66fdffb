// Stand-in for the online backup service: keeps each account's files in STORAGE_FOLDER/LOGIN/.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

public static class BackupServer
{
    public static void Main(string[] args)
    {
        Start(args).WaitForShutdown();
    }

    public static WebApplication Start(string[] args)
    {
        WebApplication app = WebApplication.Create();
        app.Urls.Add(args[0]);
        app.Use(async (HttpContext context, RequestDelegate next) =>
        {
            string header = context.Request.Headers.Authorization.ToString();
            string account = args.Skip(2).FirstOrDefault(a => header == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(a)));
            if (account == null)
            {
                context.Response.StatusCode = 401;
                return;
            }
            context.Items["root"] = Path.GetFullPath(Path.Combine(args[1], account.Split(':')[0]));
            await next(context);
        });
        string PathOf(HttpContext context, string name)
        {
            return Path.Combine((string)context.Items["root"], name ?? "");
        }
        app.MapGet("/login", () => "");
        app.MapPut("/files/{**name}", async (HttpContext context, string name) =>
        {
            string path = PathOf(context, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream file = File.Create(path))
            {
                await context.Request.Body.CopyToAsync(file);
            }
        });
        app.MapGet("/files/{**name}", (HttpContext context, string name) => Results.File(PathOf(context, name)));
        app.MapDelete("/files/{**name}", (HttpContext context, string name) => File.Delete(PathOf(context, name)));
        app.MapGet("/list/{**folder}", (HttpContext context, string folder) =>
        {
            string root = PathOf(context, "");
            string path = PathOf(context, folder);
            string[] files = File.Exists(path) ? new string[] { path }
                : Directory.Exists(path) ? Directory.GetFiles(path, "*", SearchOption.AllDirectories) : new string[0];
            return string.Join("\n", files.Select(file => Path.GetRelativePath(root, file)));
        });
        app.Start();
        return app;
    }
}
