namespace ZalraDex.Services.Api;
