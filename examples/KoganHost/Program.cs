// Example host: does nopCommerce's part for the Kogan plug-in, no more. It registers the nopCommerce stand-in (stubs/Nop) and the
// plug-in, loads the shop's data from a JSON file, installs the plug-in, serves the admin pages, runs the schedule tasks and has the
// two order actions the plug-in listens to. Kogan calls go to configuration["KoganApi:Url"] (the stand-in in stubs/KoganApi; set in
// appsettings.json, or --KoganApi:Url URL). The shop's data comes from --shop FILE (default: the shop-data.json beside the app).
//   dotnet run --project examples/KoganHost -- --urls http://127.0.0.1:5000 --shop examples/KoganHost/shop-data.json --KoganApi:Url http://127.0.0.1:5055
using KoganHost;
using MelveVo.Plugin.Marketplace.Kogan;
using MelveVo.Plugin.Marketplace.Kogan.Infrastructure;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.FileProviders;
using Nop.Data.Migrations;
using Nop.Hosting;
using Nop.Services.Plugins;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddNopHost(builder.Configuration, new NopStartup());
builder.Services.AddControllersWithViews(options => options.Filters.Add(new AutoValidateAntiforgeryTokenAttribute()))
    .AddRazorRuntimeCompilation(options =>
        options.FileProviders.Add(new PrefixFileProvider("/Plugins/MelveVo.Kogan/", new PhysicalFileProvider(AppContext.BaseDirectory))));
builder.Services.AddHostedService<ScheduleTaskLoop>();

var app = builder.Build();
app.Services.UseNopHost();

// the shop's data, then the plug-in's install: its migrations on a SQLite file, then its InstallAsync
await ShopData.LoadAsync(app.Services, builder.Configuration["shop"] ?? Path.Combine(AppContext.BaseDirectory, "shop-data.json"));
MigrationRunner.Run($"Data Source={builder.Configuration["db"] ?? Path.Combine(AppContext.BaseDirectory, "kogan.db")}", typeof(KoganPlugin).Assembly);
using (var scope = app.Services.CreateScope())
    await scope.ServiceProvider.GetRequiredService<BasePlugin>().InstallAsync();

app.MapGet("/", () => Results.Redirect("/Admin/KoganAccount/List"));
app.MapAreaControllerRoute("admin", "Admin", "Admin/{controller}/{action=Index}/{id?}");
app.MapDefaultControllerRoute();

app.Run();
