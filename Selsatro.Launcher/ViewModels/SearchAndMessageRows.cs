/*
 * Wraps a player search hit and a chat message as rows whose properties pick localized labels and
 * flags for the panel. Each property reads the wrapped object on every access, so the only values
 * a row holds itself are Mine, Animate and JoinCommand, set when it is created.
 */
using CommunityToolkit.Mvvm.Input;
using Selsatro.Launcher.Api;
using Selsatro.Launcher.Ui;
using System;

namespace Selsatro.Launcher.ViewModels;

/// <summary>
/// A search result: the person plus what the hub says about them relative to
/// the signed-in player.
/// </summary>
public sealed class SearchRow
{
    public SearchRow(SearchHit hit) => Hit = hit;

    public SearchHit Hit { get; }
    public Guid Id => Hit.Person.Id;
    public string Name => Hit.Person.Name;
    public string AvatarUrl => Hit.Person.Avatar;
    public string Initial => SocialRules.Initial(Name);

    /// <summary>Whether "add" is the useful action: not already decided.</summary>
    public bool CanAdd => Hit.Relation is "none" or "incoming";

    /// <summary>Plain-language state; empty when there is no relation.</summary>
    public string Relation
        => Hit.Relation == "none" ? "" : Loc.T("Fr.Rel." + Hit.Relation);
}

public sealed class MessageRow
{
    /// <summary>
    /// The caller decides whether the message is mine, and that flag picks the invite wording and
    /// blocks joining one's own invite.
    /// </summary>
    public MessageRow(ChatMessage message, bool mine)
    {
        Message = message;
        Mine = mine;
    }

    public ChatMessage Message { get; }
    public bool Mine { get; }
    public bool IsInvite => Message.Kind == ChatKind.Invite;
    public bool Animate { get; init; }
    /// <summary>
    /// Deleted wins over invite: a deleted invite shows only the deleted label, and an invite
    /// without a server formats with an empty name.
    /// </summary>
    public string Text => Message.Deleted
        ? Loc.T("Fr.Chat.Deleted")
        : IsInvite
            ? Loc.F(Mine ? "Fr.Chat.MyInvite" : "Fr.Chat.TheirInvite", Message.Server?.Name ?? "")
            : Message.Body;

    /// <summary>Offered only on an invite from someone else that is not
    /// deleted and names a server address.</summary>
    public bool CanJoin => IsInvite && !Mine && !Deleted
        && Message.Server?.Address is { Length: > 0 };

    public string Time => TimeText.Clock(Message.At);
    public bool Deleted => Message.Deleted;
    /// <summary>
    /// A deleted message never shows as edited, even when EditedAt is set.
    /// </summary>
    public bool Edited => Message.EditedAt is { } && !Deleted;
    public IRelayCommand? JoinCommand { get; init; }
}
