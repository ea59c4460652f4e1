using DataServer.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Server.Services.Admin.Pages;

/// <summary>
/// Base class for admin pages with session-based authentication.
/// </summary>
public class AdminPageModel : PageModel
{
    /// <summary>
    /// Runs before every handler of a derived page. Without AdminId in the session, the handler
    /// never runs and the request is redirected to /Login.
    /// </summary>
    public override void OnPageHandlerExecuting(PageHandlerExecutingContext context)
    {
        var adminId = HttpContext.Session.GetString("AdminId");
        
        if (string.IsNullOrEmpty(adminId))
        {
            // Not logged in - redirect to login
            context.Result = new RedirectToPageResult("/Login");
            return;
        }
        
        // Set ViewData for layout
        ViewData["AdminId"] = adminId;
        // Username and role come from values stored at login and are not re-read from the
        // database.
        ViewData["AdminUsername"] = HttpContext.Session.GetString("AdminUsername");
        ViewData["AdminRole"] = HttpContext.Session.GetString("AdminRole");
        
        base.OnPageHandlerExecuting(context);
    }
}
