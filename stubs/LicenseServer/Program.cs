// 代替 (stand-in): ライセンスサーバーの代わり。MainWindow.CheckSLMStatus が送る
// GET ?slm_action=slm_check&secret_key=...&license_key=... に答えるが、常に拒否する
// (result "error")。どのキー、設定、呼び出しでも受け付けない。
// 起動: dotnet run --project stubs/LicenseServer --urls http://127.0.0.1:PORT
var app = WebApplication.Create(args);

app.MapGet("/", (string slm_action, string license_key) =>
    slm_action != "slm_check"
        ? Results.BadRequest()
        : Results.Json(new
        {
            result = "error",
            message = "ライセンスキー[" + license_key + "]は登録されていません。",
            product_ref = "",
            date_expiry = ""
        }));

app.Run();
