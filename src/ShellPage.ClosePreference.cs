/*
 * Holds two callbacks: one takes a string and a flag, one takes nothing.
 */
using System;

namespace ZalraDex.Pages.Shell;

internal sealed record ClosePreferenceProps(
  Action<string, bool> OnSelect,
  Action OnCancel
);
