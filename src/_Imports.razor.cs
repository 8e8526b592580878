using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using Zaltatec.Api.Shared.GameData;
using Zaltatec.Api.Shared.Inventory;
using Zaltatec.Api.Shared.Items;
using RenneNo;
using RenneNo.Components;
using RenneNo.Models;
using RenneNo.Services;
using RenneNo.Shared;

namespace RenneNo;

/// <summary>
/// Holds only the namespace imports shared by every Razor component; the empty method has no
/// runtime effect.
/// </summary>
public class _Imports {
	protected void Execute()
	{
	}
}
