/*
 * Lists the five routable pages; an unset value means Splash.
 */
using System.Text.Json.Serialization;
using Microsoft.UI.Xaml;

namespace ZalraDex.Router;

public enum AppPage { Splash, Login, Home, DnetList, MyDevices }
