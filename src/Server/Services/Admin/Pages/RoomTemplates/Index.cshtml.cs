/*
 * Lists all room templates sorted by type and then name, and handles delete and duplicate posts.
 * Both posts redirect back to the list.
 */
using DataServer.Data;
using DataServer.Data.Entities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Server.Services.Admin.Pages.RoomTemplates;

public class IndexModel : AdminPageModel
{
    private readonly GameDbContext _db;

    public List<RoomTemplate> Rooms { get; set; } = new();

    public IndexModel(GameDbContext db) { _db = db; }

    public async Task OnGetAsync()
    {
        Rooms = await _db.RoomTemplates.OrderBy(r => r.Type).ThenBy(r => r.Name).ToListAsync();
    }

    public async Task<IActionResult> OnPostDeleteAsync(int id)
    {
        var room = await _db.RoomTemplates.FindAsync(id);
        // An unknown id is ignored; the redirect happens either way.
        if (room != null) { _db.RoomTemplates.Remove(room); await _db.SaveChangesAsync(); }
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostDuplicateAsync(int id)
    {
        var room = await _db.RoomTemplates.FindAsync(id);
        if (room != null)
        {
            // The copy takes every content field with " (Copy)" added to the name but starts
            // disabled. Id, CreatedAt and UpdatedAt are not set here, so Add inserts a new row.
            var copy = new RoomTemplate
            {
                Name = room.Name + " (Copy)", Description = room.Description,
                Tags = room.Tags, Type = room.Type, Width = room.Width, Height = room.Height,
                MinTier = room.MinTier, MaxTier = room.MaxTier, Weight = room.Weight,
                TileDataJson = room.TileDataJson, SpawnPointsJson = room.SpawnPointsJson,
                ConnectionPointsJson = room.ConnectionPointsJson, IsEnabled = false,
            };
            _db.RoomTemplates.Add(copy);
            await _db.SaveChangesAsync();
        }
        return RedirectToPage();
    }
}
