/*
 * Declares an empty class with an injected API client property and an Execute method that does
 * nothing.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using SelneVik.Shared;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Components;
using SelneVik.Shared.Components.Layout;

namespace SelneVik.Shared.Components;

public class _Imports
{
    [Inject] private PosApiClient Api { get; set; } = default!;
    protected void Execute()
    {
    }
}
