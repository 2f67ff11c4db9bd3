/*
 * Renders a previous button, one numbered button per page and a next button inside a nav list. The
 * page count comes from TotalItems and ItemsPerPage. The selected page is a zero-based index that
 * a parent can bind two-way through SelectedPageIndexChanged. Every click goes through ChangePage,
 * which ignores out-of-range or unchanged indexes before it updates the local index and raises the
 * callback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Threading.Tasks;

namespace BrinoRex.Blazor.Components
{
    public class SxPagination : SxComponentBase
    {
        [Parameter] public int TotalItems { get; set; }
        [Parameter] public int ItemsPerPage { get; set; } = 10;
        [Parameter] public int SelectedPageIndex { get; set; }
        [Parameter] public EventCallback<int> SelectedPageIndexChanged { get; set; }

        /// <summary>
        /// Rounds up so a partial last page counts: 25 items at 10 per page gives Ceiling(2.5) = 3.
        /// A zero or negative ItemsPerPage yields 0 pages instead of dividing by zero.
        /// </summary>
        private int TotalPages
        {
            get
            {
                if (ItemsPerPage > 0)
                    return (int)System.Math.Ceiling((double)TotalItems / ItemsPerPage);
                return 0;
            }
        }

        private async Task ChangePage(int index)
        {
            // Rejects moves past either end and clicks on the current page, so the callback fires
            // only for real changes; with 3 pages, next on index 2 asks for 3 and returns.
            if (index < 0 || index >= TotalPages || index == SelectedPageIndex) return;
            // The local value is updated before notifying, so the component shows the new page
            // even if the parent does not pass it back.
            SelectedPageIndex = index;
            await SelectedPageIndexChanged.InvokeAsync(SelectedPageIndex);
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "nav");
            __builder.AddAttribute(1, "id", Id);
            __builder.AddAttribute(2, "class", CombineClass("sx-pagination"));
            __builder.AddAttribute(3, "style", CombineStyle());
            __builder.AddAttribute(4, "title", Title);
            __builder.AddAttribute(5, "aria-label", "Pagination");
            __builder.AddMultipleAttributes(6, AdditionalAttributes);
            __builder.AddAttribute(7, "brinorex-blazor");

            __builder.OpenElement(8, "ul");
            __builder.AddAttribute(9, "class", "sx-pagination-list");
            __builder.AddAttribute(10, "brinorex-blazor");

            __builder.OpenElement(11, "li");
            __builder.AddAttribute(12, "class", "sx-pagination-item");
            __builder.AddAttribute(13, "brinorex-blazor");
            __builder.OpenComponent<SxButton>(14);
            __builder.AddComponentParameter(15, "Appearance", ButtonAppearance.Stealth);
            __builder.AddComponentParameter(16, "IconStart", "chevron-left");
            __builder.AddComponentParameter(17, "AriaLabel", "上一页");
            // Disabled on the first page or whenever the whole component is disabled.
            __builder.AddComponentParameter(18, "Disabled", SelectedPageIndex <= 0 || IsDisabled);
            __builder.AddComponentParameter(19, "Action", SxIconColorKey.From(Title, Id, "pagination.previous"));
            __builder.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangePage(SelectedPageIndex - 1)));
            __builder.CloseComponent();
            __builder.CloseElement();

            // No page buttons are rendered when TotalPages is 0; otherwise every page gets its own
            // button, with no truncation for large counts.
            for (int i = 0; i < TotalPages; i++)
            {
                // Copied per iteration so each click lambda captures its own page number rather
                // than the single loop variable shared by all iterations.
                var index = i;
                __builder.OpenElement(21, "li");
                // The selected page is marked in two places: the sx-is-selected class on the item
                // and the Primary appearance on its button.
                __builder.AddAttribute(22, "class", CombineClass("sx-pagination-item", index == SelectedPageIndex ? "sx-is-selected" : null));
                __builder.AddAttribute(23, "brinorex-blazor");
                __builder.OpenComponent<SxButton>(24);
                __builder.AddComponentParameter(25, "Appearance", index == SelectedPageIndex ? ButtonAppearance.Primary : ButtonAppearance.Stealth);
                __builder.AddComponentParameter(26, "aria-current", index == SelectedPageIndex ? "page" : null);
                // The label and visible text are one-based while the index stays zero-based, so
                // index 0 shows as 1.
                __builder.AddComponentParameter(27, "AriaLabel", $"第 {index + 1} 页");
                __builder.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangePage(index)));
                __builder.AddComponentParameter(29, "Disabled", IsDisabled);
                __builder.AddAttribute(30, "ChildContent", (RenderFragment)(b => b.AddContent(31, index + 1)));
                __builder.CloseComponent();
                __builder.CloseElement();
            }

            __builder.OpenElement(32, "li");
            __builder.AddAttribute(33, "class", "sx-pagination-item");
            __builder.AddAttribute(34, "brinorex-blazor");
            __builder.OpenComponent<SxButton>(35);
            __builder.AddComponentParameter(36, "Appearance", ButtonAppearance.Stealth);
            __builder.AddComponentParameter(37, "IconStart", "chevron-right");
            __builder.AddComponentParameter(38, "AriaLabel", "下一页");
            // With 0 pages, TotalPages - 1 is -1, so next is disabled because any non-negative
            // index is at least that.
            __builder.AddComponentParameter(39, "Disabled", SelectedPageIndex >= TotalPages - 1 || IsDisabled);
            __builder.AddComponentParameter(40, "Action", SxIconColorKey.From(Title, Id, "pagination.next"));
            __builder.AddComponentParameter(41, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangePage(SelectedPageIndex + 1)));
            __builder.CloseComponent();
            __builder.CloseElement();

            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
