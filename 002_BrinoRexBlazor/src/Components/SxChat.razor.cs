/*
 * Renders a chat panel: a message log and, when ShowComposer is true, a text area with a send
 * button. Messages come from the Messages parameter, with null treated as empty. RenderMessage
 * draws each one with initials, author, time, text and an optional status, and marks it as the
 * user's own when AuthorId matches CurrentUserId. The parent owns the draft: the text area reports
 * each change through DraftChanged, and the send button's state follows the Draft value passed
 * back in. SendDraft trims the draft, raises OnSend, then clears the draft and reports the empty
 * value through DraftChanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Models;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components
{
    public class SxChat : SxComponentBase
    {
        private const string ScopeAttribute = "brinorex-blazor";

        [Parameter] public IReadOnlyList<SxChatMessage>? Messages { get; set; }
        /// <summary>
        /// While this is blank, IsMine returns false for every message.
        /// </summary>
        [Parameter] public string CurrentUserId { get; set; } = "";
        /// <summary>
        /// Read for the text area and the send button; it changes only when the parent passes a new
        /// value or SendDraft clears it.
        /// </summary>
        [Parameter] public string? Draft { get; set; }
        [Parameter] public EventCallback<string> DraftChanged { get; set; }
        [Parameter] public EventCallback<SxChatSendEventArgs> OnSend { get; set; }
        [Parameter] public string? AriaLabel { get; set; }
        [Parameter] public string? EmptyText { get; set; }
        [Parameter] public string? ComposerPlaceholder { get; set; }
        [Parameter] public string? SendText { get; set; }
        [Parameter] public bool ShowComposer { get; set; } = true;
        [Inject] private IBrinoRexLocalizer L { get; set; } = null!;

        private IReadOnlyList<SxChatMessage> EffectiveMessages => Messages ?? Array.Empty<SxChatMessage>();
        /// <summary>
        /// Each of these four falls back to a localized string only when its parameter is null; an
        /// empty string is kept as given.
        /// </summary>
        private string EffectiveAriaLabel => AriaLabel ?? L["Chat.Label"];
        private string EmptyTextValue => EmptyText ?? L["Chat.Empty"];
        private string ComposerPlaceholderText => ComposerPlaceholder ?? L["Chat.Placeholder"];
        private string SendTextValue => SendText ?? L["Chat.Send"];
        private string GetRootClass() => CombineClass("sx-chat", IsDisabled ? "sx-is-disabled" : null);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "section");
            builder.AddAttribute(1, "id", Id);
            builder.AddAttribute(2, "class", GetRootClass());
            builder.AddAttribute(3, "style", CombineStyle());
            builder.AddAttribute(4, "title", Title);
            builder.AddAttribute(5, "aria-label", EffectiveAriaLabel);
            builder.AddMultipleAttributes(6, AdditionalAttributes);
            builder.AddAttribute(7, ScopeAttribute);

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "sx-chat__messages");
            // The log role with polite aria-live lets screen readers announce added messages
            // without interrupting the user.
            builder.AddAttribute(10, "role", "log");
            builder.AddAttribute(11, "aria-live", "polite");
            builder.AddAttribute(12, ScopeAttribute);
            // The empty text replaces the list only when there are no messages at all.
            if (EffectiveMessages.Count == 0)
            {
                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "sx-chat__empty");
                builder.AddAttribute(15, ScopeAttribute);
                builder.AddContent(16, EmptyTextValue);
                builder.CloseElement();
            }
            else
            {
                foreach (var message in EffectiveMessages)
                {
                    RenderMessage(builder, message);
                }
            }
            builder.CloseElement();

            if (ShowComposer)
            {
                RenderComposer(builder);
            }

            builder.CloseElement();
        }

        private void RenderMessage(RenderTreeBuilder builder, SxChatMessage message)
        {
            builder.OpenElement(17, "article");
            builder.AddAttribute(18, "class", GetMessageClass(message));
            builder.AddAttribute(19, ScopeAttribute);

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "sx-chat__avatar");
            builder.AddAttribute(22, "aria-hidden", "true");
            builder.AddAttribute(23, ScopeAttribute);
            builder.AddContent(24, GetInitials(message));
            builder.CloseElement();
            builder.AddMarkupContent(25, "\n                    ");

            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "sx-chat__bubble");
            builder.AddAttribute(28, ScopeAttribute);

            builder.OpenElement(29, "header");
            builder.AddAttribute(30, "class", "sx-chat__meta");
            builder.AddAttribute(31, ScopeAttribute);
            builder.OpenElement(32, "span");
            builder.AddAttribute(33, ScopeAttribute);
            builder.AddContent(34, message.AuthorName);
            builder.CloseElement();
            builder.AddMarkupContent(35, "\n                            ");
            builder.OpenElement(36, "time");
            // The machine-readable datetime uses the round-trip format with the invariant culture.
            // The visible text is converted to local time and shown as a short time in the current
            // culture.
            builder.AddAttribute(37, "datetime", message.Timestamp.ToString("O", CultureInfo.InvariantCulture));
            builder.AddAttribute(38, ScopeAttribute);
            builder.AddContent(39, message.Timestamp.ToLocalTime().ToString("t", CultureInfo.CurrentCulture));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(40, "\n                        ");

            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "sx-chat__text");
            builder.AddAttribute(43, ScopeAttribute);
            builder.AddContent(44, message.Text);
            builder.CloseElement();

            // The status line is omitted when Status is null, empty or whitespace.
            if (!string.IsNullOrWhiteSpace(message.Status))
            {
                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "sx-chat__status");
                builder.AddAttribute(47, ScopeAttribute);
                builder.AddContent(48, message.Status);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderComposer(RenderTreeBuilder builder)
        {
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "sx-chat__composer");
            builder.AddAttribute(51, ScopeAttribute);

            builder.OpenComponent<SxTextArea>(52);
            builder.AddComponentParameter(53, "Value", Draft);
            // Forwards each edit to the parent's DraftChanged; Draft itself updates only when the
            // parent passes the new value back.
            builder.AddComponentParameter(54, "ValueChanged", EventCallback.Factory.Create<string>(this, DraftChanged));
            builder.AddComponentParameter(55, "Placeholder", ComposerPlaceholderText);
            builder.AddComponentParameter(56, "AriaLabel", ComposerPlaceholderText);
            builder.AddComponentParameter(57, "Disabled", IsDisabled);
            builder.AddComponentParameter(58, "AiAssistEnabled", false);
            builder.AddComponentParameter(59, "Rows", (int?)2);
            // The draft follows each keystroke, so Send is enabled by the time the user clicks it.
            builder.AddComponentParameter(68, "Immediate", true);
            builder.AddComponentParameter(69, "ImmediateDelay", 0);
            builder.CloseComponent();
            builder.AddMarkupContent(60, "\n            ");

            builder.OpenComponent<SxButton>(61);
            builder.AddComponentParameter(62, "IconStart", "paper-plane");
            builder.AddComponentParameter(63, "Appearance", ButtonAppearance.Accent);
            // Send stays disabled while the draft is blank or whitespace; SendDraft repeats this
            // check in case it is invoked anyway.
            builder.AddComponentParameter(64, "Disabled", IsDisabled || string.IsNullOrWhiteSpace(Draft));
            builder.AddComponentParameter(65, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SendDraft));
            builder.AddAttribute(66, "ChildContent", (RenderFragment)(buttonBuilder => buttonBuilder.AddContent(67, SendTextValue)));
            builder.CloseComponent();

            builder.CloseElement();
        }

        /// <summary>
        /// Produces "sx-chat__message", plus "sx-chat__message--mine" for the user's own messages.
        /// The null entry is filtered out, so other messages get the single class with no trailing
        /// space.
        /// </summary>
        private string GetMessageClass(SxChatMessage message)
        {
            return string.Join(" ", new[]
            {
                "sx-chat__message",
                IsMine(message) ? "sx-chat__message--mine" : null
            }.Where(value => !string.IsNullOrWhiteSpace(value)));
        }

        private bool IsMine(SxChatMessage message)
        {
            // An ordinal, case-sensitive match, so IDs that differ only in letter case count as
            // different authors.
            return !string.IsNullOrWhiteSpace(CurrentUserId) && string.Equals(message.AuthorId, CurrentUserId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Prefers explicit AuthorInitials. Otherwise it takes the first character of up to two
        /// space-separated words of AuthorName, upper-cased. Example: "ada  lovelace byron" gives
        /// "AL", and a null or all-space name gives "?".
        /// </summary>
        private static string GetInitials(SxChatMessage message)
        {
            if (!string.IsNullOrWhiteSpace(message.AuthorInitials))
            {
                return message.AuthorInitials;
            }

            var parts = (message.AuthorName ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return "?";
            }

            return string.Concat(parts.Take(2).Select(part => char.ToUpperInvariant(part[0])));
        }

        private async Task SendDraft()
        {
            if (IsDisabled || string.IsNullOrWhiteSpace(Draft))
            {
                return;
            }

            // OnSend receives the trimmed text; Draft cannot be null here, because the blank check
            // above has already returned for null.
            var text = Draft.Trim();
            await OnSend.InvokeAsync(new SxChatSendEventArgs(text));
            // The draft is cleared only after OnSend completes, so a handler that throws leaves
            // the draft in place.
            Draft = "";
            await DraftChanged.InvokeAsync(Draft);
        }
    }
}
