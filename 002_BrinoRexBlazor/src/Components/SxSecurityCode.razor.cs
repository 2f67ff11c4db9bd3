using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace BrinoRex.Blazor.Components
{
    public partial class SxSecurityCode
    {
        /// <summary>
        /// A per-instance prefix keeps the box ids unique when several code entries share a page,
        /// since focus moves by id.
        /// </summary>
        private string _internalIdPrefix = Guid.NewGuid().ToString("N");

        [Parameter]
        public int Length { get; set; } = 6;

        [Parameter]
        public string Value { get; set; } = "";

        [Parameter]
        public string AriaLabel { get; set; }

        [Parameter]
        public EventCallback<string> ValueChanged { get; set; }

        [Parameter]
        public EventCallback<string> OnCompleted { get; set; }

        [Inject]
        private IJSRuntime JS { get; set; }

        private string GetCharAt(int index)
        {
            if (Value.Length <= index) return "";
            // An erased box holds a space in the value and shows empty.
            return Value[index].ToString().Trim();
        }

        private async Task HandleInput(int index, ChangeEventArgs e)
        {
            if (IsDisabled) return;
            var newVal = e.Value?.ToString() ?? "";

            // Only the last character is kept, since a box may briefly hold its old character plus
            // the new one. An erased box becomes a space, so the value follows what the boxes show.
            var relevantChar = string.IsNullOrEmpty(newVal) ? ' ' : newVal.Last();
            // Padding to Length keeps every box index valid while earlier boxes are still empty.
            var chars = Value.ToCharArray().ToList();
            while (chars.Count < Length) chars.Add(' ');

            chars[index] = relevantChar;
            // TrimEnd drops only the trailing padding, so a character typed into a later box keeps
            // its position. Example: Length 6, typing "7" in box 0 of an empty code gives "7".
            Value = new string(chars.ToArray()).TrimEnd();

            await ValueChanged.InvokeAsync(Value);
            if (relevantChar == ' ') return;
            
            // Completion needs every box filled, with no space left for an unfilled box in the
            // middle.
            if (Value.Length == Length && !Value.Contains(' '))
            {
                await OnCompleted.InvokeAsync(Value);
            }

            if (index < Length - 1)
            {
                await JS.InvokeVoidAsync("eval", $"document.getElementById('{_internalIdPrefix}_{index + 1}').focus()");
            }
        }

        private async Task HandleKey(int index, KeyboardEventArgs e)
        {
            if (IsDisabled) return;
            // Backspace moves focus back only from an empty box; in a filled box the browser
            // deletes the character first.
            if (e.Key == "Backspace" && index > 0 && string.IsNullOrEmpty(GetCharAt(index)))
             {
                 await JS.InvokeVoidAsync("eval", $"document.getElementById('{_internalIdPrefix}_{index - 1}').focus()");
             }
        }
    }
}
