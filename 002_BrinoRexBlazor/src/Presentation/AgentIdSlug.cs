/*
 * Builds agent ids by slugifying a name, then probing the directory with -2, -3 suffixes until a
 * lookup returns null.
 */
using System.Text;
using BrinoRex.AI.Abstractions;

namespace BrinoRex.Blazor.Presentation;

/// <summary>
/// Derives an agent id from its name, suffixing on collision.
/// </summary>
internal static class AgentIdSlug
{
    public static async ValueTask<string> NextUniqueIdAsync(IBrinoRexAgentDirectory directory, string name, CancellationToken cancellationToken)
    {
        var slug = Slugify(name);
        var candidate = slug;
        var suffix = 2;
        // Suffixes start at 2, so with my-bot and my-bot-2 already taken, the result is my-bot-3.
        while (await directory.GetAsync(candidate, cancellationToken) is not null)
        {
            candidate = $"{slug}-{suffix}";
            suffix++;
        }

        return candidate;
    }

    public static string Slugify(string name)
    {
        var builder = new StringBuilder(name.Length);
        // Turns each run of other characters into a single hyphen and skips leading ones, so "  My
        // Bot!!" becomes "my-bot" after TrimEnd.
        var newSegment = false;
        foreach (var character in name)
        {
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToLowerInvariant(character));
                newSegment = false;
            }
            else if (builder.Length > 0 && !newSegment)
            {
                builder.Append('-');
                newSegment = true;
            }
        }

        var slug = builder.ToString().TrimEnd('-');
        // A name with no letters or digits yields "agent".
        return slug.Length > 0 ? slug : "agent";
    }
}
