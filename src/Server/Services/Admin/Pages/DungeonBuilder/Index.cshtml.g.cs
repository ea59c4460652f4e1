#pragma warning disable 1591

using System.Linq;

[assembly: Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItem(typeof(Server.Services.Admin.Pages.DungeonBuilder.Services_Admin_Pages_DungeonBuilder_Index), "mvc.1.0.razor-page", "/Services/Admin/Pages/DungeonBuilder/Index.cshtml")]

namespace Server.Services.Admin.Pages.DungeonBuilder
{
    /// <summary>
    /// Pages linked below sit under this path, except the sprite sheet tool, which lives at
    /// /admin/tilemaps.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("RouteTemplate", "/admin/dungeonbuilder")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Services/Admin/Pages/DungeonBuilder/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Services_Admin_Pages_DungeonBuilder_Index : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
        /// <summary>
        /// Nothing here awaits, so the output is written synchronously from top to bottom. Markup
        /// order is exactly the order of these calls.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Set before any markup is written so the surrounding layout can read it for the page
            // title.
            ViewData["Title"] = "Dungeon Builder";
            WriteLiteral("\n<div class=\"mb-6\">\n    <h1 class=\"text-2xl font-bold text-white\">Dungeon Builder</h1>\n    <p class=\"text-gray-400 mt-1\">Visual tools for creating dungeon content</p>\n</div>\n\n");
            // The banner is shown only for a non-null, non-empty message. A whitespace-only
            // message still produces an empty coloured box.
            if (!string.IsNullOrEmpty(Model.Message))
            {
                WriteLiteral("    <div");
                BeginWriteAttribute("class", " class=\"", 339, "\"", 446, 4);
                WriteAttributeValue("", 347, "mb-4", 347, 4, true);
                WriteAttributeValue(" ", 351, "p-3", 352, 4, true);
                WriteAttributeValue(" ", 355, "rounded", 356, 8, true);
                // IsError only picks the colour, red for errors and green otherwise. The message
                // text is the same either way.
                WriteAttributeValue(" ", 363, Model.IsError ? "bg-red-900/50 text-red-300" : "bg-green-900/50 text-green-300", 364, 82, false);
                EndWriteAttribute();
                WriteLiteral(">\n        ");
                // Write HTML-encodes the message, so markup in it shows as text and is not
                // rendered.
                Write(Model.Message);
                WriteLiteral("\n    </div>\n");
            }
            WriteLiteral("\n<!-- Quick Stats -->\n<div class=\"grid grid-cols-2 md:grid-cols-4 gap-4 mb-6\">\n    <div class=\"card p-4\">\n        <div class=\"text-3xl font-bold text-blue-400\">");
            // The four counts are written as-is. A zero shows as "0", not as a placeholder.
            Write(Model.TileTemplateCount);
            WriteLiteral("</div>\n        <div class=\"text-gray-400 text-sm\">Tile Templates</div>\n    </div>\n    <div class=\"card p-4\">\n        <div class=\"text-3xl font-bold text-purple-400\">");
            Write(Model.ObjectTemplateCount);
            WriteLiteral("</div>\n        <div class=\"text-gray-400 text-sm\">Object Templates</div>\n    </div>\n    <div class=\"card p-4\">\n        <div class=\"text-3xl font-bold text-green-400\">");
            Write(Model.RoomTemplateCount);
            WriteLiteral("</div>\n        <div class=\"text-gray-400 text-sm\">Room Templates</div>\n    </div>\n    <div class=\"card p-4\">\n        <div class=\"text-3xl font-bold text-yellow-400\">");
            Write(Model.PaletteCount);
            WriteLiteral(@"</div>
        <div class=""text-gray-400 text-sm"">Dungeon Palettes</div>
    </div>
</div>

<!-- Builder Tools Grid -->
<div class=""grid grid-cols-1 md:grid-cols-2 lg:grid-cols-3 gap-6"">
    
    <!-- Tile Templates -->
    <a href=""/admin/dungeonbuilder/tiles"" class=""card p-6 hover:border-blue-500 transition-colors group"">
        <div class=""flex items-start gap-4"">
            <div class=""w-12 h-12 rounded-lg bg-blue-500/20 flex items-center justify-center text-blue-400 text-2xl"">
                🧱
            </div>
            <div class=""flex-1"">
                <h3 class=""text-lg font-semibold text-white group-hover:text-blue-400"">Tile Templates</h3>
                <p class=""text-gray-400 text-sm mt-1"">Create reusable floor, wall, and door patterns</p>
                <div class=""mt-3 text-xs text-gray-500"">
                    • Single tiles or multi-tile patterns<br>
                    • Socket configuration for matching<br>
                    • Walkability and blocking settings
                </");
            // Back-to-back literal writes join into one output stream. A split in the middle of a
            // tag or word has no effect on the HTML.
            WriteLiteral(@"div>
            </div>
        </div>
    </a>
    
    <!-- Object Templates -->
    <a href=""/admin/dungeonbuilder/objects"" class=""card p-6 hover:border-purple-500 transition-colors group"">
        <div class=""flex items-start gap-4"">
            <div class=""w-12 h-12 rounded-lg bg-purple-500/20 flex items-center justify-center text-purple-400 text-2xl"">
                🏺
            </div>
            <div class=""flex-1"">
                <h3 class=""text-lg font-semibold text-white group-hover:text-purple-400"">Object Templates</h3>
                <p class=""text-gray-400 text-sm mt-1"">Design furniture, containers, traps, and decorations</p>
                <div class=""mt-3 text-xs text-gray-500"">
                    • Animation states<br>
                    • Interaction settings<br>
                    • Loot and rewards
                </div>
            </div>
        </div>
    </a>
    
    <!-- Room Templates -->
    <a href=""/admin/dungeonbuilder/rooms"" class=""card p-6 hover:border");
            WriteLiteral(@"-green-500 transition-colors group"">
        <div class=""flex items-start gap-4"">
            <div class=""w-12 h-12 rounded-lg bg-green-500/20 flex items-center justify-center text-green-400 text-2xl"">
                🗺️
            </div>
            <div class=""flex-1"">
                <h3 class=""text-lg font-semibold text-white group-hover:text-green-400"">Room Templates</h3>
                <p class=""text-gray-400 text-sm mt-1"">Build complete rooms with tiles, objects, and spawns</p>
                <div class=""mt-3 text-xs text-gray-500"">
                    • Visual room editor<br>
                    • Connection points<br>
                    • Mob and item spawns
                </div>
            </div>
        </div>
    </a>
    
    <!-- Dungeon Palettes -->
    <a href=""/admin/dungeonbuilder/palettes"" class=""card p-6 hover:border-yellow-500 transition-colors group"">
        <div class=""flex items-start gap-4"">
            <div class=""w-12 h-12 rounded-lg bg-yellow-500/20 flex items-center justify-center text-y");
            WriteLiteral(@"ellow-400 text-2xl"">
                🎨
            </div>
            <div class=""flex-1"">
                <h3 class=""text-lg font-semibold text-white group-hover:text-yellow-400"">Dungeon Palettes</h3>
                <p class=""text-gray-400 text-sm mt-1"">Combine templates into themed dungeon sets</p>
                <div class=""mt-3 text-xs text-gray-500"">
                    • Template collections<br>
                    • Generation parameters<br>
                    • Biome configuration
                </div>
            </div>
        </div>
    </a>
    
    <!-- Sprite Sheet Manager -->
    <a href=""/admin/tilemaps"" class=""card p-6 hover:border-cyan-500 transition-colors group"">
        <div class=""flex items-start gap-4"">
            <div class=""w-12 h-12 rounded-lg bg-cyan-500/20 flex items-center justify-center text-cyan-400 text-2xl"">
                🖼️
            </div>
            <div class=""flex-1"">
                <h3 class=""text-lg font-semibold text-white group-hover:text-cyan-400"">Sprit");
            WriteLiteral(@"e Sheets</h3>
                <p class=""text-gray-400 text-sm mt-1"">Manage tilemap sprite sheets and tile definitions</p>
                <div class=""mt-3 text-xs text-gray-500"">
                    • Upload sprite sheets<br>
                    • Tag individual tiles<br>
                    • Define tile properties
                </div>
            </div>
        </div>
    </a>
    
    <!-- Test Generator -->
    <a href=""/admin/dungeonbuilder/testgen"" class=""card p-6 hover:border-orange-500 transition-colors group"">
        <div class=""flex items-start gap-4"">
            <div class=""w-12 h-12 rounded-lg bg-orange-500/20 flex items-center justify-center text-orange-400 text-2xl"">
                🧪
            </div>
            <div class=""flex-1"">
                <h3 class=""text-lg font-semibold text-white group-hover:text-orange-400"">Test Generator</h3>
                <p class=""text-gray-400 text-sm mt-1"">Preview dungeon generation with your templates</p>
                <div class=""mt-3 text-xs text");
            WriteLiteral(@"-gray-500"">
                    • Generate test dungeons<br>
                    • Visual preview<br>
                    • Adjust parameters
                </div>
            </div>
        </div>
    </a>
</div>

<!-- Recent Activity -->
<div class=""card p-6 mt-6"">
    <h3 class=""text-lg font-semibold text-white mb-4"">Recent Templates</h3>
    
    <div class=""overflow-x-auto"">
        <table class=""w-full text-sm"">
            <thead>
                <tr class=""text-left text-gray-400 border-b border-gray-700"">
                    <th class=""pb-2 pr-4"">Type</th>
                    <th class=""pb-2 pr-4"">Name</th>
                    <th class=""pb-2 pr-4"">Biome</th>
                    <th class=""pb-2 pr-4"">Updated</th>
                    <th class=""pb-2"">Actions</th>
                </tr>
            </thead>
            <tbody class=""divide-y divide-gray-700/50"">
");
            // Rows appear in the order RecentItems gives them; this page applies no sorting or
            // limit.
            foreach (var item in Model.RecentItems)
            {
                WriteLiteral("                    <tr class=\"hover:bg-gray-800/50\">\n                        <td class=\"py-2 pr-4\">\n                            <span");
                BeginWriteAttribute("class", " class=\"", 7445, "\"", 7505, 5);
                WriteAttributeValue("", 7453, "px-2", 7453, 4, true);
                WriteAttributeValue(" ", 7457, "py-0.5", 7458, 7, true);
                WriteAttributeValue(" ", 7464, "rounded", 7465, 8, true);
                WriteAttributeValue(" ", 7472, "text-xs", 7473, 8, true);
                // The badge colour comes only from the type string. An unknown type still renders
                // with the grey fallback.
                WriteAttributeValue(" ", 7480, GetTypeColor(item.Type), 7481, 24, false);
                EndWriteAttribute();
                WriteLiteral(">\n                                ");
                Write(item.Type);
                WriteLiteral("\n                            </span>\n                        </td>\n                        <td class=\"py-2 pr-4 text-white\">");
                Write(item.Name);
                WriteLiteral("</td>\n                        <td class=\"py-2 pr-4 text-gray-400\">");
                // Biome is optional, so a null shows as a dash instead of an empty cell.
                Write(item.Biome ?? "-");
                WriteLiteral("</td>\n                        <td class=\"py-2 pr-4 text-gray-500\">");
                // Gives a short month, day and 24-hour time with no year, such as "Mar 5, 14:07".
                // The month abbreviation follows the current culture.
                Write(item.UpdatedAt.ToString("MMM d, HH:mm"));
                WriteLiteral("</td>\n                        <td class=\"py-2\">\n                            <a");
                BeginWriteAttribute("href", " href=\"", 7954, "\"", 7974, 1);
                // The URL is attribute-encoded as written but not checked here. Whatever link the
                // model supplies is what the Edit anchor points to.
                WriteAttributeValue("", 7961, item.EditUrl, 7961, 13, false);
                EndWriteAttribute();
                WriteLiteral(" class=\"text-blue-400 hover:text-blue-300\">Edit</a>\n                        </td>\n                    </tr>\n");
            }
            // The empty-state row appears only when RecentItems yields nothing. Its colspan of 5
            // must track the five header columns, so change both together.
            if (!Model.RecentItems.Any())
            {
                WriteLiteral("                    <tr>\n                        <td colspan=\"5\" class=\"py-8 text-center text-gray-500\">\n                            No templates created yet. Start by creating a tile or object template!\n                        </td>\n                    </tr>\n");
            }
            WriteLiteral("            </tbody>\n        </table>\n    </div>\n</div>\n\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Matching is exact and case-sensitive, so "tile" or any unlisted type falls to the grey
        /// default. A null type also lands there. The colours track the stat cards above: blue
        /// tile, purple object, green room, yellow palette.
        /// </summary>
        private string GetTypeColor(string type) => type switch
        {
            "Tile" => "bg-blue-500/20 text-blue-400",
            "Object" => "bg-purple-500/20 text-purple-400",
            "Room" => "bg-green-500/20 text-green-400",
            "Palette" => "bg-yellow-500/20 text-yellow-400",
            _ => "bg-gray-500/20 text-gray-400"
        };
        /// <summary>
        /// The page host fills these injected helpers before rendering. The default! initialisers
        /// only quiet nullable warnings.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<IndexModel> Html { get; private set; } = default!;
        /// <summary>
        /// This is null when PageContext is unset. Model and everything that reads from it then
        /// have nothing to work with.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<IndexModel> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<IndexModel>)PageContext?.ViewData;
        public IndexModel Model => ViewData.Model;
    }
}
#pragma warning restore 1591
