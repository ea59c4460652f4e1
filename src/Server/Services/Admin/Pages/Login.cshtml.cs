/*
 * Checks admin credentials against the Accounts table and starts the admin session. It does not
 * inherit the admin base page, so it can be reached while logged out. On success it writes the
 * three session keys that the admin base page checks and copies into ViewData.
 */
using DataServer.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Server.Services.Auth;

namespace Server.Services.Admin.Pages;

public class LoginModel : PageModel
{
    private readonly GameDbContext _db;
    private readonly IPasswordHasher _hasher;
    
    public LoginModel(GameDbContext db, IPasswordHasher hasher)
    {
        _db = db;
        _hasher = hasher;
    }
    public string? ErrorMessage { get; set; }
    
    [BindProperty]
    public string Username { get; set; } = "";
    
    [BindProperty]
    public string Password { get; set; } = "";
    
    public IActionResult OnGet()
    {
        // If already logged in, redirect to admin
        if (HttpContext.Session.GetString("AdminId") != null)
        {
            // A session that already holds an AdminId skips the form.
            return Redirect("/admin");
        }
        return Page();
    }
    
    public async Task<IActionResult> OnPostAsync()
    {
        // Validate inputs
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "Username and password are required.";
            return Page();
        }
        
        // Find account
        var account = await _db.Accounts
            .FirstOrDefaultAsync(a => a.Username == Username);
        
        // An unknown user gets the same message as a wrong password, so the response does not say
        // which check failed.
        if (account == null)
        {
            ErrorMessage = "Invalid username or password.";
            return Page();
        }
        
        // Verify password
        if (!_hasher.Verify(Password, account.PasswordHash, account.PasswordSalt))
        {
            ErrorMessage = "Invalid username or password.";
            return Page();
        }
        
        // Check role (must be Admin or Developer)
        if (account.Role < AccountRole.Admin)
        {
            ErrorMessage = "You do not have permission to access the admin panel.";
            return Page();
        }
        
        // Check if banned
        if (account.IsBanned)
        {
            ErrorMessage = "Your account has been banned.";
            return Page();
        }
        
        // Success - set session
        HttpContext.Session.SetString("AdminId", account.Id.ToString());
        HttpContext.Session.SetString("AdminUsername", account.Username);
        HttpContext.Session.SetString("AdminRole", account.Role.ToString());
        
        return RedirectToPage("/Index");
    }
}
