/*
 * Handles the admin page for tile sheets. A GET loads the sheet list from TileMapService. The
 * sheet POST copies the bound NewSheet form into a string dictionary for UpsertSheet, then
 * redirects back to this page, so a browser refresh reruns the GET instead of resending the form.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Server.Services.Admin;
using System.ComponentModel.DataAnnotations;

namespace Server.Services.Admin.Pages.TileMaps;

public class EditModel(TileMapService tileMapService) : PageModel
{
    public List<Db.TileSheet> Sheets { get; set; } = [];
    public Db.TileSheet Sheet { get; set; } = null!;
    public List<Db.TileDefinition> Definitions { get; set; } = [];

    [BindProperty]
    public SheetInput NewSheet { get; set; } = new();

    [BindProperty]
    public DefInput NewDef { get; set; } = new();

    public class SheetInput
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string TileSockets { get; set; } = "{}";
    }

    public class DefInput
    {
        public string SheetId { get; set; } = "";
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        [Required, Range(0, int.MaxValue)]
        public int SX { get; set; }
        [Required, Range(0, int.MaxValue)]
        public int SY { get; set; }
        /// <summary>
        /// The validation attributes limit W and H to 1 through 64, while SX and SY only need to be
        /// zero or more.
        /// </summary>
        [Required, Range(1, 64)]
        public int W { get; set; } = 1;
        [Required, Range(1, 64)]
        public int H { get; set; } = 1;
        public bool Walkable { get; set; }
        public int Layer { get; set; }
        public string TileType { get; set; } = "";
        public string Material { get; set; } = "";
        public string Sockets { get; set; } = "{}";
    }

    public async Task OnGetAsync()
    {
        Sheets = await tileMapService.ListSheets();
    }

    public async Task<IActionResult> OnPostSheetAsync()
    {
        // A blank or whitespace Id skips saving and just reloads the page, with no error message.
        if (string.IsNullOrWhiteSpace(NewSheet.Id))
            return RedirectToPage();
        // Id and name are trimmed, and a null name or socket text falls back to "" or "{}", so the
        // service always gets all three keys.
        var formData = new Dictionary<string, string>
        {
            ["id"] = NewSheet.Id.Trim(),
            ["name"] = (NewSheet.Name ?? "").Trim(),
            ["TileSockets"] = NewSheet.TileSockets ?? "{}"
        };
        await tileMapService.UpsertSheet(formData);
        return RedirectToPage();
    }
}
