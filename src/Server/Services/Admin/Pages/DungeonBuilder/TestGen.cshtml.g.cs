#pragma warning disable 1591

[assembly: Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItem(typeof(Server.Services.Admin.Pages.DungeonBuilder.Services_Admin_Pages_DungeonBuilder_TestGen), "mvc.1.0.razor-page", "/Services/Admin/Pages/DungeonBuilder/TestGen.cshtml")]

namespace Server.Services.Admin.Pages.DungeonBuilder
{
    /// <summary>
    /// The page is served at this route, and the back link below points at its parent,
    /// /admin/dungeonbuilder. CreateNewOnMetadataUpdate makes hot reload swap in a new type rather
    /// than patch this one in place.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("RouteTemplate", "/admin/dungeonbuilder/testgen")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Services/Admin/Pages/DungeonBuilder/TestGen.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdate]
    internal sealed class Services_Admin_Pages_DungeonBuilder_TestGen : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
        /// <summary>
        /// Writes the page top to bottom. Every tag helper block follows the same order: Begin a
        /// scope, create and attach the helper, set its attributes, run it, fill the body only if
        /// the helper left it untouched, write the output, then End. Begin and End must pair up,
        /// because the option scopes nest inside the form scope.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            ViewData["Title"] = "Test Generator";

            WriteLiteral(@"
<style>
    .dungeon-grid {
        display: grid;
        gap: 0;
        background: #0a0a0f;
        border: 2px solid #374151;
        border-radius: 4px;
        overflow: auto;
        max-height: 70vh;
    }
    .dungeon-cell {
        width: 16px;
        height: 16px;
        image-rendering: pixelated;
        position: relative;
    }
    .dungeon-cell.wall { background: #1a1a2e; }
    .dungeon-cell.floor { background: #2d3748; }
    .dungeon-cell.door { background: #805ad5; }
    .dungeon-cell.player { background: #48bb78; }
    .dungeon-cell.exit { background: #4299e1; }
    .dungeon-cell.mob { background: #f56565; }
    .dungeon-cell.boss { background: #dc2626; }
    .dungeon-cell.chest { background: #ecc94b; }
    .dungeon-cell.object { background: #9f7aea; }
    .cell-icon {
        position: absolute;
        inset: 0;
        display: flex;
        align-items: center;
        justify-content: center;
        font-size: 10px;
    }
    .legend-item {
        display: flex;
        align-items: center;
        gap: 8px;
        font-size: 12px;
    }
    .legend-box {
        width: 16px;
        height: 16px;
        border-radius: 2px;
    }
");
            WriteLiteral(@"</style>

<div class=""mb-4"">
    <a href=""/admin/dungeonbuilder"" class=""text-blue-400 hover:text-blue-300 text-sm"">&larr; Back to Dungeon Builder</a>
</div>

<div class=""flex flex-col sm:flex-row sm:items-center justify-between gap-3 mb-6"">
    <div>
        <h1 class=""text-2xl font-bold text-white"">Test Generator</h1>
        <p class=""text-gray-400 text-sm mt-1"">Preview dungeon generation with your templates</p>
    </div>
</div>

");

            if (!string.IsNullOrEmpty(Model.Message))
            {
                WriteLiteral("    <div");
                // The last argument (4) must equal the number of WriteAttributeValue calls before
                // EndWriteAttribute. The true/false flag on each value marks it as literal or
                // dynamic, and dynamic values are HTML-encoded.
                BeginWriteAttribute("class", " class=\"", 1790, "\"", 1897, 4);
                WriteAttributeValue("", 1798, "mb-4", 1798, 4, true);
                WriteAttributeValue(" ", 1802, "p-3", 1803, 4, true);
                WriteAttributeValue(" ", 1806, "rounded", 1807, 8, true);
                // IsError chooses only the colour. The message text is shown either way.
                WriteAttributeValue(" ", 1814, Model.IsError ? "bg-red-900/50 text-red-300" : "bg-green-900/50 text-green-300", 1815, 82, false);
                EndWriteAttribute();
                WriteLiteral(">\n        ");
                Write(Model.Message);
                WriteLiteral("\n    </div>\n");
            }

            WriteLiteral("\n<div class=\"grid grid-cols-1 lg:grid-cols-4 gap-6\">\n    <!-- Left: Controls -->\n    <div class=\"space-y-4\">\n        ");
            // The form posts (__tagHelperAttribute_1) and has the id genForm
            // (__tagHelperAttribute_2). These are attached after the body lambda is declared, but
            // they apply before it runs at 118/220.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "ed010d42ca84932c351a2a669e55a75c7aa3f69f200e7b05cd08a5c2cda75f608007", async() => {
                WriteLiteral("\n            ");
                Write(Html.AntiForgeryToken());
                WriteLiteral(@"
            
            <div class=""card p-4"">
                <h3 class=""font-semibold text-white mb-3"">Generation Settings</h3>
                <div class=""space-y-3"">
                    <div>
                        <label class=""text-xs text-gray-400"">Palette</label>
                        <select name=""paletteId"" class=""input w-full text-sm"">
                            ");
                // This first option takes its value from __tagHelperAttribute_0. That value is
                // what paletteId posts when no palette is chosen.
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "ed010d42ca84932c351a2a669e55a75c7aa3f69f200e7b05cd08a5c2cda75f608988", async() => {
                    WriteLiteral("-- Use defaults --");
                }
                );
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_0.Value;
                __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                // The body lambda runs here only if the helper did not set content itself, so the
                // option text comes from the lambda above.
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral("\n");
                // The select is plain HTML, not a tag helper. Which option is marked comes only
                // from the comparison at 138.
                foreach (var p in Model.Palettes)
                {
                    WriteLiteral("                                ");
                    __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "ed010d42ca84932c351a2a669e55a75c7aa3f69f200e7b05cd08a5c2cda75f6010567", async() => {
                        Write(p.Name);
                    }
                    );
                    __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                    __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                    BeginWriteTagHelperAttribute();
                    WriteLiteral(p.Id);
                    __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                    __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
                    __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                    BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "selected", 1, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                    // This is a boolean attribute value. When the comparison is false the selected
                    // attribute is left out entirely. When it is true the attribute is written, so
                    // at most the palettes with matching ids are preselected.
                    AddHtmlAttributeValue("", 2707, Model.SelectedPaletteId == p.Id, 2707, 34, false);
                    EndAddHtmlAttributeValues(__tagHelperExecutionContext);
                    await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                    if (!__tagHelperExecutionContext.Output.IsContentModified)
                    {
                        await __tagHelperExecutionContext.SetOutputContentAsync();
                    }
                    Write(__tagHelperExecutionContext.Output);
                    __tagHelperExecutionContext = __tagHelperScopeManager.End();
                    WriteLiteral("\n");
                }
                WriteLiteral(@"                        </select>
                    </div>
                    <div>
                        <label class=""text-xs text-gray-400"">Tier</label>
                        <input type=""number"" name=""tier""");
                BeginWriteAttribute("value", " value=\"", 3007, "\"", 3026, 1);
                // Model.Tier is written back so the form keeps the last-used tier after a post.
                WriteAttributeValue("", 3015, Model.Tier, 3015, 11, false);
                EndWriteAttribute();
                // The min and max here (1 to 20) only constrain the browser input. Any value can
                // still reach the page in a post.
                WriteLiteral(@" class=""input w-full text-sm"" min=""1"" max=""20"" />
                    </div>
                    <div>
                        <label class=""text-xs text-gray-400"">Seed (optional)</label>
                        <input type=""number"" name=""seed""");
                BeginWriteAttribute("value", " value=\"", 3271, "\"", 3290, 1);
                WriteAttributeValue("", 3279, Model.Seed, 3279, 11, false);
                EndWriteAttribute();
                // An empty seed field posts an empty value. The placeholder "Random" is only a
                // hint shown in the box.
                WriteLiteral(@" class=""input w-full text-sm"" placeholder=""Random"" />
                    </div>
                </div>
            </div>

            <div class=""card p-4"">
                <h3 class=""font-semibold text-white mb-3"">Size Override</h3>
                <div class=""space-y-3"">
                    <div class=""grid grid-cols-2 gap-2"">
                        <div>
                            <label class=""text-xs text-gray-400"">Width</label>
                            <input type=""number"" name=""width""");
                BeginWriteAttribute("value", " value=\"", 3794, "\"", 3814, 1);
                WriteAttributeValue("", 3802, Model.Width, 3802, 12, false);
                EndWriteAttribute();
                // Width and height are limited to 20 to 200 by the browser input alone.
                WriteLiteral(" class=\"input w-full text-sm\" min=\"20\" max=\"200\" />\n                        </div>\n                        <div>\n                            <label class=\"text-xs text-gray-400\">Height</label>\n                            <input type=\"number\" name=\"height\"");
                BeginWriteAttribute("value", " value=\"", 4070, "\"", 4091, 1);
                WriteAttributeValue("", 4078, Model.Height, 4078, 13, false);
                EndWriteAttribute();
                WriteLiteral(@" class=""input w-full text-sm"" min=""20"" max=""200"" />
                        </div>
                    </div>
                    <div class=""grid grid-cols-2 gap-2"">
                        <div>
                            <label class=""text-xs text-gray-400"">Min Rooms</label>
                            <input type=""number"" name=""minRooms""");
                BeginWriteAttribute("value", " value=\"", 4436, "\"", 4459, 1);
                WriteAttributeValue("", 4444, Model.MinRooms, 4444, 15, false);
                EndWriteAttribute();
                WriteLiteral(" class=\"input w-full text-sm\" min=\"1\" />\n                        </div>\n                        <div>\n                            <label class=\"text-xs text-gray-400\">Max Rooms</label>\n                            <input type=\"number\" name=\"maxRooms\"");
                BeginWriteAttribute("value", " value=\"", 4709, "\"", 4732, 1);
                WriteAttributeValue("", 4717, Model.MaxRooms, 4717, 15, false);
                EndWriteAttribute();
                WriteLiteral(@" class=""input w-full text-sm"" min=""1"" />
                        </div>
                    </div>
                </div>
            </div>

            <button type=""submit"" class=""btn btn-primary w-full"">
                🎲 Generate Dungeon
            </button>
        ");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            // RenderAtEndOfFormTagHelper writes any content that other helpers deferred to the end
            // of the form, just before its closing tag.
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_1.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_2);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n\n");

            // Everything below that reads GeneratedDungeon sits under this null check. The script
            // at 408 is the exception and uses ?. with ?? 0 instead.
            if (Model.GeneratedDungeon != null)
            {
                WriteLiteral(@"            <div class=""card p-4"">
                <h3 class=""font-semibold text-white mb-3"">Results</h3>
                <div class=""space-y-2 text-sm"">
                    <div class=""flex justify-between"">
                        <span class=""text-gray-400"">Size:</span>
                        <span class=""text-white"">");
                Write(Model.GeneratedDungeon.Width);
                WriteLiteral(" × ");
                Write(Model.GeneratedDungeon.Height);
                WriteLiteral("</span>\n                    </div>\n                    <div class=\"flex justify-between\">\n                        <span class=\"text-gray-400\">Rooms:</span>\n                        <span class=\"text-white\">");
                Write(Model.GeneratedDungeon.RoomCount);
                WriteLiteral("</span>\n                    </div>\n                    <div class=\"flex justify-between\">\n                        <span class=\"text-gray-400\">Mobs:</span>\n                        <span class=\"text-white\">");
                Write(Model.GeneratedDungeon.MobCount);
                WriteLiteral("</span>\n                    </div>\n                    <div class=\"flex justify-between\">\n                        <span class=\"text-gray-400\">Bosses:</span>\n                        <span class=\"text-white\">");
                Write(Model.GeneratedDungeon.BossCount);
                WriteLiteral("</span>\n                    </div>\n                    <div class=\"flex justify-between\">\n                        <span class=\"text-gray-400\">Chests:</span>\n                        <span class=\"text-white\">");
                Write(Model.GeneratedDungeon.ChestCount);
                WriteLiteral("</span>\n                    </div>\n                    <div class=\"flex justify-between\">\n                        <span class=\"text-gray-400\">Objects:</span>\n                        <span class=\"text-white\">");
                Write(Model.GeneratedDungeon.ObjectCount);
                WriteLiteral("</span>\n                    </div>\n                    <div class=\"flex justify-between\">\n                        <span class=\"text-gray-400\">Seed:</span>\n                        <span class=\"text-white font-mono text-xs\">");
                Write(Model.GeneratedDungeon.Seed);
                WriteLiteral("</span>\n                    </div>\n                    <div class=\"flex justify-between\">\n                        <span class=\"text-gray-400\">Gen Time:</span>\n                        <span class=\"text-white\">");
                Write(Model.GeneratedDungeon.GenerationTimeMs);
                WriteLiteral(" ms</span>\n                    </div>\n                </div>\n            </div>\n");

                // Any() is called on all four lists with no null check. GeneratedDungeon must
                // therefore always carry non-null (possibly empty) template lists. When all four
                // are empty, the card at 289 is shown instead of the list.
                bool hasCustomTemplates = Model.GeneratedDungeon.FloorTemplatesUsed.Any() ||
                                           Model.GeneratedDungeon.WallTemplatesUsed.Any() ||
                                           Model.GeneratedDungeon.ObjectTemplatesUsed.Any() ||
                                           Model.GeneratedDungeon.RoomTemplatesUsed.Any();

                if (hasCustomTemplates)
                {
                    WriteLiteral("                <div class=\"card p-4\">\n                    <h3 class=\"font-semibold text-white mb-3\">Templates Used</h3>\n                    <div class=\"space-y-2 text-xs\">\n");
                    if (Model.GeneratedDungeon.FloorTemplatesUsed.Any())
                    {
                        WriteLiteral("                            <div>\n                                <span class=\"text-blue-400\">Floors:</span>\n                                <span class=\"text-gray-300\">");
                        // string.Join with ", " gives, for example, "a, b, c". The result is
                        // HTML-encoded by Write.
                        Write(string.Join(", ", Model.GeneratedDungeon.FloorTemplatesUsed));
                        WriteLiteral("</span>\n                            </div>\n");
                    }
                    if (Model.GeneratedDungeon.WallTemplatesUsed.Any())
                    {
                        WriteLiteral("                            <div>\n                                <span class=\"text-red-400\">Walls:</span>\n                                <span class=\"text-gray-300\">");
                        Write(string.Join(", ", Model.GeneratedDungeon.WallTemplatesUsed));
                        WriteLiteral("</span>\n                            </div>\n");
                    }
                    if (Model.GeneratedDungeon.ObjectTemplatesUsed.Any())
                    {
                        WriteLiteral("                            <div>\n                                <span class=\"text-purple-400\">Objects:</span>\n                                <span class=\"text-gray-300\">");
                        Write(string.Join(", ", Model.GeneratedDungeon.ObjectTemplatesUsed));
                        WriteLiteral("</span>\n                            </div>\n");
                    }
                    if (Model.GeneratedDungeon.RoomTemplatesUsed.Any())
                    {
                        WriteLiteral("                            <div>\n                                <span class=\"text-green-400\">Rooms:</span>\n                                <span class=\"text-gray-300\">");
                        Write(string.Join(", ", Model.GeneratedDungeon.RoomTemplatesUsed));
                        WriteLiteral("</span>\n                            </div>\n");
                    }
                    WriteLiteral("                    </div>\n                </div>\n");
                }
                else
                {
                    WriteLiteral(@"                <div class=""card p-4"">
                    <h3 class=""font-semibold text-white mb-2"">Templates Used</h3>
                    <p class=""text-xs text-gray-500"">No custom templates - using procedural generation</p>
                </div>
");
                }
            }

            // The legend colours are Tailwind classes set here by hand. They are not tied to the
            // .dungeon-cell rules in the style block, so a colour change there must be repeated
            // here.
            WriteLiteral(@"
        <div class=""card p-4"">
            <h3 class=""font-semibold text-white mb-3"">Legend</h3>
            <div class=""space-y-2"">
                <div class=""legend-item""><div class=""legend-box bg-gray-700""></div><span class=""text-gray-300"">Floor</span></div>
                <div class=""legend-item""><div class=""legend-box bg-gray-900""></div><span class=""text-gray-300"">Wall</span></div>
                <div class=""legend-item""><div class=""legend-box bg-purple-600""></div><span class=""text-gray-300"">Door</span></div>
                <div class=""legend-item""><div class=""legend-box bg-green-500""></div><span class=""text-gray-300"">Player Spawn</span></div>
                <div class=""legend-item""><div class=""legend-box bg-blue-500""></div><span class=""text-gray-300"">Exit Portal</span></div>
                <div class=""legend-item""><div class=""legend-box bg-red-500""></div><span class=""text-gray-300"">Mob Spawn</span></div>
                <div class=""legend-item""><div class=""legend-box bg-red-700""></div><span class");
            WriteLiteral(@"=""text-gray-300"">Boss Spawn</span></div>
                <div class=""legend-item""><div class=""legend-box bg-yellow-500""></div><span class=""text-gray-300"">Chest</span></div>
                <div class=""legend-item""><div class=""legend-box bg-purple-400""></div><span class=""text-gray-300"">Object</span></div>
            </div>
        </div>
    </div>

    <!-- Right: Dungeon Preview -->
    <div class=""lg:col-span-3"">
        <div class=""card p-4"">
            <div class=""flex items-center justify-between mb-3"">
                <h3 class=""font-semibold text-white"">Dungeon Preview</h3>
");

            if (Model.GeneratedDungeon != null)
            {
                // The zoom buttons and the zoomLevel label exist only when a dungeon is shown.
                // updateZoom depends on this: its early return on a missing grid also keeps it
                // from reaching the missing label.
                WriteLiteral(@"                    <div class=""flex gap-2"">
                        <button type=""button"" onclick=""zoomIn()"" class=""btn btn-ghost text-sm"">➕</button>
                        <button type=""button"" onclick=""zoomOut()"" class=""btn btn-ghost text-sm"">➖</button>
                        <span class=""text-xs text-gray-500"" id=""zoomLevel"">16px</span>
                    </div>
");
            }

            WriteLiteral("            </div>\n            \n");

            if (Model.GeneratedDungeon != null)
            {
                WriteLiteral("                <div class=\"dungeon-grid\" id=\"dungeonGrid\"");
                // This gives "grid-template-columns: repeat(W, 16px);". For example, Width 60
                // gives 60 columns of 16px, which is a 960px row. The browser wraps a new row
                // after every W cells.
                BeginWriteAttribute("style", " \n                     style=\"", 11873, "\"", 11970, 5);
                WriteAttributeValue("", 11903, "grid-template-columns:", 11903, 22, true);
                WriteAttributeValue(" ", 11925, "repeat(", 11926, 8, true);
                WriteAttributeValue("", 11933, Model.GeneratedDungeon.Width, 11933, 29, false);
                WriteAttributeValue("", 11962, ",", 11962, 1, true);
                WriteAttributeValue(" ", 11963, "16px);", 11964, 7, true);
                EndWriteAttribute();
                WriteLiteral(">\n");
                // Rows are the outer loop and columns the inner one, because the grid fills left
                // to right and then wraps after Width cells. Swapping the loops would draw the map
                // transposed whenever Width and Height differ.
                for (int y = 0; y < Model.GeneratedDungeon.Height; y++)
                {
                    for (int x = 0; x < Model.GeneratedDungeon.Width; x++)
                    {
                        // GetCell is called for every x in 0..Width-1 and y in 0..Height-1, which
                        // is Width × Height calls. A 200 × 200 map writes 40,000 cell divs.
                        var cell = Model.GeneratedDungeon.GetCell(x, y);
                        WriteLiteral("                            <div");
                        BeginWriteAttribute("class", " class=\"", 12287, "\"", 12322, 2);
                        WriteAttributeValue("", 12295, "dungeon-cell", 12295, 12, true);
                        // CssClass is expected to name one of the .dungeon-cell rules: wall,
                        // floor, door, player, exit, mob, boss, chest or object. Any other value
                        // leaves the cell with no background.
                        WriteAttributeValue(" ", 12307, cell.CssClass, 12308, 14, false);
                        EndWriteAttribute();
                        // The tooltip reads "x,y: " followed by cell.Type. For example, the cell
                        // at column 3, row 7 starts with "3,7:".
                        BeginWriteAttribute("title", " title=\"", 12323, "\"", 12348, 5);
                        WriteAttributeValue("", 12331, x, 12331, 2, false);
                        WriteAttributeValue("", 12333, ",", 12333, 1, true);
                        WriteAttributeValue("", 12334, y, 12334, 2, false);
                        WriteAttributeValue("", 12336, ":", 12336, 1, true);
                        WriteAttributeValue(" ", 12337, cell.Type, 12338, 10, false);
                        EndWriteAttribute();
                        WriteLiteral(">\n");
                        // The icon span is absolutely positioned. It covers its cell because
                        // .dungeon-cell is position: relative.
                        if (!string.IsNullOrEmpty(cell.Icon))
                        {
                            WriteLiteral("                                    <span class=\"cell-icon\">");
                            Write(cell.Icon);
                            WriteLiteral("</span>\n");
                        }
                        WriteLiteral("                            </div>\n");
                    }
                }
                WriteLiteral("                </div>\n");
            }
            else
            {
                WriteLiteral("                <div class=\"flex items-center justify-center h-96 text-gray-500\">\n                    <div class=\"text-center\">\n                        <div class=\"text-4xl mb-2\">🗺\uFE0F</div>\n                        <p>Click \"Generate Dungeon\" to preview</p>\n                    </div>\n                </div>\n");
            }

            WriteLiteral("        </div>\n\n");

            // Rooms is null-checked here, unlike the template lists, so a dungeon without a room
            // list simply hides this card.
            if (Model.GeneratedDungeon?.Rooms != null && Model.GeneratedDungeon.Rooms.Any())
            {
                WriteLiteral("            <div class=\"card p-4 mt-4\">\n                <h3 class=\"font-semibold text-white mb-3\">Rooms (");
                Write(Model.GeneratedDungeon.Rooms.Count);
                WriteLiteral(")</h3>\n                <div class=\"grid grid-cols-2 md:grid-cols-3 lg:grid-cols-4 gap-2 max-h-48 overflow-auto\">\n");
                foreach (var room in Model.GeneratedDungeon.Rooms)
                {
                    WriteLiteral("                        <div class=\"bg-gray-800 rounded p-2 text-xs\">\n                            <div class=\"font-semibold text-white\">");
                    Write(room.Type);
                    WriteLiteral("</div>\n                            <div class=\"text-gray-400\">");
                    // The first pair is X,Y. The second is X+Width,Y+Height. For example, a room
                    // at 5,3 sized 4×6 shows "5,3 → 9,9".
                    Write(room.X);
                    WriteLiteral(",");
                    Write(room.Y);
                    WriteLiteral(" → ");
                    Write(room.X + room.Width);
                    WriteLiteral(",");
                    Write(room.Y + room.Height);
                    WriteLiteral("</div>\n                            <div class=\"text-gray-500\">");
                    Write(room.Width);
                    WriteLiteral("×");
                    Write(room.Height);
                    WriteLiteral("</div>\n                        </div>\n");
                }
                WriteLiteral("                </div>\n            </div>\n");
            }

            // Zoom moves in steps of 4px, clamped to 4..32. Starting from 16, zoom in reaches 20,
            // 24, 28 and 32. Zoom out reaches 12, 8 and 4.
            WriteLiteral("    </div>\n</div>\n\n<script>\nlet cellSize = 16;\n\nfunction zoomIn() {\n    cellSize = Math.min(32, cellSize + 4);\n    updateZoom();\n}\n\nfunction zoomOut() {\n    cellSize = Math.max(4, cellSize - 4);\n    updateZoom();\n}\n\nfunction updateZoom() {\n    const grid = document.getElementById('dungeonGrid');\n    if (!grid) return;\n    \n    const width = ");
            // The map width is inlined into the script. With no dungeon, ?? 0 keeps the script
            // valid JavaScript, and updateZoom then stops at its null-grid check.
            Write(Model.GeneratedDungeon?.Width ?? 0);
            // Icon font size is 60% of the cell, but never below 8px. At 16px it is 9.6px. At 4px
            // and 8px it stays at 8px.
            WriteLiteral(@";
    grid.style.gridTemplateColumns = `repeat(${width}, ${cellSize}px)`;
    
    document.querySelectorAll('.dungeon-cell').forEach(cell => {
        cell.style.width = cellSize + 'px';
        cell.style.height = cellSize + 'px';
    });
    
    document.querySelectorAll('.cell-icon').forEach(icon => {
        icon.style.fontSize = Math.max(8, cellSize * 0.6) + 'px';
    });
    
    document.getElementById('zoomLevel').textContent = cellSize + 'px';
}
</script>
");
        }
        #pragma warning restore 1998
        #nullable restore
        /// <summary>
        /// This is the typed view of PageContext.ViewData. It is null until PageContext is set.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<TestGenModel> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<TestGenModel>)PageContext?.ViewData;
        #nullable disable
        #nullable restore
        /// <summary>
        /// Model is read through ViewData, so it is only usable once PageContext has been assigned.
        /// </summary>
        public TestGenModel Model => ViewData.Model;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<TestGenModel> Html { get; private set; }
        #nullable disable
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private string __tagHelperStringValueBuffer;
        /// <summary>
        /// Starts as null, and the property below creates it on first use.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                // The scope manager is created lazily. It is bound to this page's start and end
                // writing scopes so that tag helper bodies are captured, not written straight to
                // the response.
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper;
        /// <summary>
        /// The empty value for the "-- Use defaults --" option. It is shared by all requests
        /// because it is static and readonly.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("method", "post", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("id", new global::Microsoft.AspNetCore.Html.HtmlString("genForm"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
    }
}
#pragma warning restore 1591
