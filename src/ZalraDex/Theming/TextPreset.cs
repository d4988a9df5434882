namespace ZalraDex.Theming;

// Imported with `using static` by the login page and the update views; no member of them is called.
public static class H { }

public static class TextPreset { }
