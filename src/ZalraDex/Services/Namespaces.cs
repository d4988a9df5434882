// Namespaces that first-commit files import and whose types were lost with the files that held them.
namespace ZalraDex.Services.Auth { }
namespace ZalraDex.Services.Captcha { }
