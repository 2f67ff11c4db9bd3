/*
 * Declares a generic asynchronous delegate that maps an items request to an items result, returned
 * as a ValueTask.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

namespace BrinoRex.Blazor.Components;

public delegate ValueTask<SxGridItemsProviderResult<TGridItem>> SxGridItemsProvider<TGridItem>(SxGridItemsProviderRequest<TGridItem> request);
