/*
 * Request body for resetting a user's password, holding the new password and whether it is
 * temporary.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Components;


namespace BrinoRex.Blazor.Components.Admin
{
    // ═══════════════════════════════════════════════════════════
    // PasswordResetRequest
    // ═══════════════════════════════════════════════════════════

    public class PasswordResetRequest
    {
        public string Password { get; set; } = "";
        /// <summary>
        /// Defaults to true, so a request that never sets it is marked temporary.
        /// </summary>
        public bool Temporary { get; set; } = true;
    }
}
