/*
 * Immutable records hold a notification's text and kind, and a dialog's content with its OK
 * callback, plus display flags derived from kind, badge and lines.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Selsatro.Launcher.ViewModels;

public sealed record Toast(string Text, ToastKind Kind);

public sealed record Dialog(string Title, string Text, string Action, System.Action OnOk,
    DialogKind Kind = DialogKind.Info, string? Cancel = null, string? Badge = null,
    IReadOnlyList<string>? Lines = null)
{
    public bool IsDanger => Kind == DialogKind.Danger;
    public bool IsUpdate => Kind == DialogKind.Update;
    public bool IsNews => Kind == DialogKind.News;
    public bool IsAmber => Kind is DialogKind.Update or DialogKind.News;
    public bool HasBadge => !string.IsNullOrEmpty(Badge);
    /// <summary>
    /// A null or empty list both give false.
    /// </summary>
    public bool HasLines => Lines is { Count: > 0 };

    /// <summary>
    /// Only a null Cancel falls back to the localized lookup; an empty string is kept.
    /// </summary>
    public string CancelText => Cancel ?? Selsatro.Launcher.Ui.Loc.T("Dialog.Cancel");
}
