/*
 * Names the two login panels; an unset value selects Account.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using ZalraDex.Services.Api;
using ZalraDex.Services.Captcha;
using ZalraDex.Stores;

namespace ZalraDex.Pages.Login;

internal enum LoginPanel { Account, Organization }
