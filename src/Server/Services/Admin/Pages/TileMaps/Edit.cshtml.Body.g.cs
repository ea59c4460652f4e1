using System;
using System.Linq;
using DataServer.Data.Entities;

namespace Server.Services.Admin.Pages.TileMaps;

internal sealed partial class Services_Admin_Pages_TileMaps_Edit : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
{
    #line hidden
    #pragma warning disable 1998
    public override async global::System.Threading.Tasks.Task ExecuteAsync()
    {
                
        // Id 0 marks a sheet that has not been saved yet.
        ViewData["Title"] = Model.Sheet.Id == 0 ? "New TileMap Sheet" : $"Edit: {Model.Sheet.Name}";
        // Option values are the enum member names, and these two arrays are reused for every
        // select in the tile editor.
        var tileTypes = Enum.GetValues<TileType>();
        var socketTypes = Enum.GetValues<SocketType>();
        
        // Construct CDN URL properly - handle both full URLs and relative paths
        var imageUrl = Model.Sheet.CdnPath;
        // Paths starting with "http" (which includes "https") are used exactly as entered. Any
        // other non-empty path is treated as relative to the CDN download root. The preview and
        // grid branches below check CdnPath themselves, so an empty path never reaches them.
        if (!string.IsNullOrEmpty(imageUrl) && !imageUrl.StartsWith("http"))
        {
            // TrimEnd removes every trailing slash, and the suffix check stops a second
            // "/downloads" being added. Example: base "cdn/" with path "/textures/a.png" gives
            // "cdn/downloads/textures/a.png", and base "cdn/downloads" gives the same result.
            var baseUrl = Model.CdnBaseUrl.TrimEnd('/');
            if (!baseUrl.EndsWith("/downloads"))
                baseUrl += "/downloads";
            // TrimStart on the path leaves exactly one slash at the join, whether or not the
            // stored path begins with one.
            imageUrl = baseUrl + "/" + imageUrl.TrimStart('/');
        }

        
        WriteLiteral("\n<div class=\"mb-4 md:mb-6\">\n    <a href=\"/admin/tilemaps\" class=\"text-blue-400 hover:text-blue-300 text-sm md:text-base\">&larr; Back to TileMap Sheets</a>\n</div>\n\n");

        
        #nullable restore
#line 31 "Services/Admin/Pages/TileMaps/Edit.cshtml"
 // The banner is rendered only when Message is non-empty.
 if (!string.IsNullOrEmpty(Model.Message))
{

#line default
#line hidden
#nullable disable

        WriteLiteral("    <div");

        BeginWriteAttribute("class", " class=\"", 1019, "\"", 1134, 5);
        WriteAttributeValue("", 1027, "mb-4", 1027, 4, true);
        WriteAttributeValue(" ", 1031, "p-3", 1032, 4, true);
        WriteAttributeValue(" ", 1035, "rounded", 1036, 8, true);
        WriteAttributeValue(" ", 1043, "text-sm", 1044, 8, true);

#nullable restore
#line 33 "Services/Admin/Pages/TileMaps/Edit.cshtml"
// Message styling follows IsError, and both variants share the base classes written just before.
WriteAttributeValue(" ", 1051, Model.IsError ? "bg-red-900/50 text-red-300" : "bg-green-900/50 text-green-300", 1052, 82, false);

#line default
#line hidden
#nullable disable

        EndWriteAttribute();
        WriteLiteral(">\n        ");

        
        #nullable restore
#line 34 "Services/Admin/Pages/TileMaps/Edit.cshtml"
   Write(Model.Message);

#line default
#line hidden
#nullable disable

        WriteLiteral("\n    </div>\n");

        
        #nullable restore
#line 36 "Services/Admin/Pages/TileMaps/Edit.cshtml"
}

#line default
#line hidden
#nullable disable

        WriteLiteral("\n<div class=\"grid grid-cols-1 lg:grid-cols-2 gap-4 md:gap-6\">\n    <!-- Sheet Settings -->\n    <div class=\"card p-4 md:p-6\">\n        <h2 class=\"text-lg md:text-xl font-semibold text-white mb-4\">TileMap Sheet Settings</h2>\n        \n        ");

        __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "dca533e1a2116838f9b471f6bb9df5e413ea113de64ef501bfe545a886f4c26914306", async() => {
            WriteLiteral(@"
            <input type=""hidden"" id=""Sheet_Id"" name=""Sheet.Id"" value=""");
            Write(Model.Sheet.Id);
            WriteLiteral(@""" />
            
            <div>
                <label class=""block text-sm text-gray-400 mb-1"">Sheet Name *</label>
                <input type=""text"" id=""Sheet_Name"" name=""Sheet.Name"" value=""");
            Write(Model.Sheet.Name);
            WriteLiteral(@""" class=""input w-full"" required />
            </div>
            
            <div>
                <label class=""block text-sm text-gray-400 mb-1"">CDN Image Path</label>
                <div class=""flex flex-col sm:flex-row gap-2"">
                    <input type=""text"" id=""Sheet_CdnPath"" name=""Sheet.CdnPath"" value=""");
            Write(Model.Sheet.CdnPath);
            WriteLiteral(@""" class=""input flex-1"" placeholder=""textures/tilemaps/dungeon.png"" />
                    <button type=""button"" onclick=""openCdnBrowser()"" class=""btn btn-secondary text-xs md:text-sm whitespace-nowrap"">Browse CDN</button>
                </div>
            </div>
            
            <div class=""grid grid-cols-2 gap-3 md:gap-4"">
                <div>
                    <label class=""block text-sm text-gray-400 mb-1"">Columns</label>
                    <input type=""number"" id=""Sheet_Columns"" name=""Sheet.Columns"" class=""input w-full"" min=""1"" value=""");
            Write(Model.Sheet.Columns);
            WriteLiteral(@""" />
                </div>
                <div>
                    <label class=""block text-sm text-gray-400 mb-1"">Rows</label>
                    <input type=""number"" id=""Sheet_Rows"" name=""Sheet.Rows"" class=""input w-full"" min=""1"" value=""");
            Write(Model.Sheet.Rows);
            WriteLiteral(@""" />
                </div>
            </div>
            
            <div class=""grid grid-cols-2 gap-3 md:gap-4"">
                <div>
                    <label class=""block text-sm text-gray-400 mb-1"">Tile Width (px)</label>
                    <input type=""number"" id=""Sheet_TileWidth"" name=""Sheet.TileWidth"" class=""input w-full"" min=""1"" value=""");
            Write(Model.Sheet.TileWidth);
            WriteLiteral(@""" />
                </div>
                <div>
                    <label class=""block text-sm text-gray-400 mb-1"">Tile Height (px)</label>
                    <input type=""number"" id=""Sheet_TileHeight"" name=""Sheet.TileHeight"" class=""input w-full"" min=""1"" value=""");
            Write(Model.Sheet.TileHeight);
            WriteLiteral(@""" />
                </div>
            </div>
            
            <div>
                <label class=""block text-sm text-gray-400 mb-1"">Description</label>
                <textarea id=""Sheet_Description"" name=""Sheet.Description"" class=""input w-full"" rows=""2"">");
            Write(Model.Sheet.Description);
            WriteLiteral(@"</textarea>
            </div>
            
            <div class=""flex items-center gap-2"">
                <input type=""checkbox"" name=""Sheet.IsActive"" id=""isActive"" class=""rounded"" value=""true""");
            if (Model.Sheet.IsActive)
            {
                WriteLiteral(" checked");
            }
            WriteLiteral(@" />
                <label for=""isActive"" class=""text-gray-300"">Active (visible to clients)</label>
            </div>
            
            <div class=""flex flex-col sm:flex-row gap-3 pt-4"">
                <button type=""submit"" asp-page-handler=""Save"" class=""btn btn-primary w-full sm:w-auto"">Save Sheet</button>
                <a href=""/admin/tilemaps"" class=""btn btn-secondary w-full sm:w-auto text-center"">Cancel</a>
            </div>
        ");
        }
        );
        __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
        __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
        __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_12.Value;
        __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_12);
        // Tag helpers run after their attributes are set. If none of them replaced the content,
        // the child content is rendered before the output is written. Every Begin must be matched
        // by End so the scopes stay paired.
        await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
        if (!__tagHelperExecutionContext.Output.IsContentModified)
        {
            await __tagHelperExecutionContext.SetOutputContentAsync();
        }
        Write(__tagHelperExecutionContext.Output);
        __tagHelperExecutionContext = __tagHelperScopeManager.End();
        WriteLiteral("\n    </div>\n    \n    <!-- Preview -->\n    <div class=\"card p-4 md:p-6\">\n        <h2 class=\"text-lg md:text-xl font-semibold text-white mb-4\">Preview</h2>\n        \n");

        
        #nullable restore
#line 96 "Services/Admin/Pages/TileMaps/Edit.cshtml"
         // The preview only appears once a path is saved on the sheet. imageUrl is computed on the
         // server, so a path picked in the browser modal shows up here only after the page is
         // rendered again.
         if (!string.IsNullOrEmpty(Model.Sheet.CdnPath))
        {

#line default
#line hidden
#nullable disable

        WriteLiteral("            <div class=\"bg-gray-900 rounded-lg p-2 md:p-4 overflow-auto\" style=\"max-height: 50vh;\">\n                <div class=\"relative inline-block\" style=\"image-rendering: pixelated;\">\n                    <img");

        BeginWriteAttribute("src", " src=\"", 4909, "\"", 4924, 1);

#nullable restore
#line 99 "Services/Admin/Pages/TileMaps/Edit.cshtml"
WriteAttributeValue("", 4915, imageUrl, 4915, 9, false);

#line default
#line hidden
#nullable disable

        EndWriteAttribute();
        BeginWriteAttribute("alt", " \n                         alt=\"", 4925, "\"", 4974, 1);

#nullable restore
#line 100 "Services/Admin/Pages/TileMaps/Edit.cshtml"
WriteAttributeValue("", 4957, Model.Sheet.Name, 4957, 17, false);

#line default
#line hidden
#nullable disable

        EndWriteAttribute();

        // onerror is cleared first so the replacement markup cannot fire it again. The replacement
        // removes both the image and the grid canvas.
        WriteLiteral(@"
                         id=""sheetPreview""
                         class=""max-w-none""
                         onerror=""this.onerror=null; this.parentElement.innerHTML='<div class=\'p-4 text-red-400 text-sm\'>Failed to load image. Check CDN path.</div>';"" />
                    <!-- Grid overlay will be drawn by JavaScript -->
                    <canvas id=""gridOverlay"" class=""absolute top-0 left-0 pointer-events-none""></canvas>
                </div>
            </div>
            <p class=""text-xs md:text-sm text-gray-400 mt-2"">
                Grid: ");

        
        #nullable restore
#line 109 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                 Write(Model.Sheet.Columns);

#line default
#line hidden
#nullable disable

        WriteLiteral(" × ");

        
        #nullable restore
#line 109 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                            Write(Model.Sheet.Rows);

#line default
#line hidden
#nullable disable

        WriteLiteral(" = ");

        
        #nullable restore
#line 109 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                                                Write(Model.Sheet.TotalTiles);

#line default
#line hidden
#nullable disable

        WriteLiteral(" tiles\n            </p>\n            <p class=\"text-xs text-gray-500 mt-1 break-all\">URL: ");

        
        #nullable restore
#line 111 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                                           // The resolved URL is printed so staff can see where
                                                           // a relative path actually points.
                                                           Write(imageUrl);

#line default
#line hidden
#nullable disable

        WriteLiteral("</p>\n");

        
        #nullable restore
#line 112 "Services/Admin/Pages/TileMaps/Edit.cshtml"
        }
        else
        {

#line default
#line hidden
#nullable disable

        WriteLiteral("            <div class=\"bg-gray-900 rounded-lg p-8 text-center text-gray-500 text-sm" +
        "\">\n                Select a CDN path to preview the tilemap\n            </div>\n");

        
        #nullable restore
#line 117 "Services/Admin/Pages/TileMaps/Edit.cshtml"
        }

#line default
#line hidden
#nullable disable

        WriteLiteral("    </div>\n</div>\n\n");

        
        #nullable restore
#line 122 "Services/Admin/Pages/TileMaps/Edit.cshtml"
 // Tile definitions belong to a saved sheet. The editor section, bulk actions and table therefore
 // appear only once the sheet has an Id above 0.
 if (Model.Sheet.Id > 0)
{

#line default
#line hidden
#nullable disable

        WriteLiteral(@"    <!-- Tile Editor Section -->
    <div class=""card p-4 md:p-6 mt-4 md:mt-6"">
        <div class=""flex flex-col sm:flex-row sm:items-center justify-between gap-3 mb-4"">
            <h2 class=""text-lg md:text-xl font-semibold text-white"">Tile Definitions</h2>
            <div class=""flex flex-wrap gap-2"">
                ");

        __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "dca533e1a2116838f9b471f6bb9df5e413ea113de64ef501bfe545a886f4c26941717", async() => {
            WriteLiteral("\n                    <button type=\"submit\" class=\"btn btn-secondary text-xs md:text-sm\">Auto-Populate Tiles</button>\n                ");
        }
        );
        __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
        __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
        __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_12.Value;
        __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_12);
        __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.PageHandler = (string)__tagHelperAttribute_15.Value;
        __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_15);
        __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_16);
        await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
        if (!__tagHelperExecutionContext.Output.IsContentModified)
        {
            await __tagHelperExecutionContext.SetOutputContentAsync();
        }
        Write(__tagHelperExecutionContext.Output);
        __tagHelperExecutionContext = __tagHelperScopeManager.End();
        WriteLiteral("\n                \n                <!-- Socket bulk actions -->\n                ");

        __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "dca533e1a2116838f9b471f6bb9df5e413ea113de64ef501bfe545a886f4c26946842", async() => {
            WriteLiteral("\n                    <button type=\"submit\" class=\"btn btn-secondary text-xs md:text-sm\">Auto-detect Empty Tiles</button>\n                ");
        }
        );
        __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
        __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
        __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_12.Value;
        __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_12);
        __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.PageHandler = (string)__tagHelperAttribute_17.Value;
        __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_17);
        __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_18);
        await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
        if (!__tagHelperExecutionContext.Output.IsContentModified)
        {
            await __tagHelperExecutionContext.SetOutputContentAsync();
        }
        Write(__tagHelperExecutionContext.Output);
        __tagHelperExecutionContext = __tagHelperScopeManager.End();
        WriteLiteral("\n            </div>\n        </div>\n        \n        <p class=\"text-gray-400 text-sm mb-4\">Click on a tile to define its properties. Defined: ");

        
        #nullable restore
#line 150 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                                                                                    // This counts definitions as stored, so repeated
                                                                                                    // frames each add to it.
                                                                                                    Write(Model.TileDefinitions.Count);

#line default
#line hidden
#nullable disable

        WriteLiteral(" / ");

        
        #nullable restore
#line 150 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                                                                                                                  Write(Model.Sheet.TotalTiles);

#line default
#line hidden
#nullable disable

        WriteLiteral("</p>\n        \n        <!-- Interactive Tile Grid -->\n        <div class=\"bg-gray-900 rounded-lg p-2 md:p-4 overflow-auto\" style=\"max-height: 60vh;\">\n            <div class=\"relative inline-block\" id=\"tileGridContainer\" style=\"image-rendering: pixelated;\">\n");

        
        #nullable restore
#line 154 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                 if (!string.IsNullOrEmpty(Model.Sheet.CdnPath))
                {

#line default
#line hidden
#nullable disable

        WriteLiteral("                    <img");

        BeginWriteAttribute("src", " src=\"", 7764, "\"", 7779, 1);

#nullable restore
#line 155 "Services/Admin/Pages/TileMaps/Edit.cshtml"
WriteAttributeValue("", 7770, imageUrl, 7770, 9, false);

#line default
#line hidden
#nullable disable

        EndWriteAttribute();
        BeginWriteAttribute("alt", " \n                         alt=\"", 7780, "\"", 7829, 1);

#nullable restore
#line 156 "Services/Admin/Pages/TileMaps/Edit.cshtml"
WriteAttributeValue("", 7812, Model.Sheet.Name, 7812, 17, false);

#line default
#line hidden
#nullable disable

        EndWriteAttribute();

        // A failed load only hides the image. The clickable overlay keeps the size taken from
        // SheetWidth and SheetHeight.
        WriteLiteral(@"
                         id=""tileGridImage""
                         class=""max-w-none""
                         onerror=""this.style.display='none';"" />
");

        WriteLiteral("                    <!-- Clickable tile overlay -->\n                    <div id=\"tileClickOverlay\" class=\"absolute top-0 left-0\"");

        // The overlay takes the sheet's pixel size and the image uses max-w-none. Both therefore
        // stay at natural size, which keeps the cells' pixel offsets aligned with the image.
        BeginWriteAttribute("style", " \n                         style=\"", 8133, "\"", 8240, 6);
        WriteAttributeValue("", 8167, "width:", 8167, 6, true);
        WriteAttributeValue(" ", 8173, 

#nullable restore
#line 162 "Services/Admin/Pages/TileMaps/Edit.cshtml"
              Model.Sheet.SheetWidth

#line default
#line hidden
#nullable disable
        , 8174, 25, false);
        WriteAttributeValue("", 8199, "px;", 8199, 3, true);
        WriteAttributeValue(" ", 8202, "height:", 8203, 8, true);
        WriteAttributeValue(" ", 8210, 

#nullable restore
#line 162 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                                   Model.Sheet.SheetHeight

#line default
#line hidden
#nullable disable
        , 8211, 26, false);
        WriteAttributeValue("", 8237, "px;", 8237, 3, true);
        EndWriteAttribute();
        WriteLiteral(">\n");

        
        #nullable restore
#line 164 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                         // Clickable cells exist only inside the CdnPath branch. A sheet without
                         // an image path has no grid, but its tiles can still be opened through
                         // the table's Edit buttons.
                         for (var row = 0; row < Model.Sheet.Rows; row++)
                        {
                            for (var col = 0; col < Model.Sheet.Columns; col++)
                            {
                                // Frames are numbered row by row from 0. Example: with 8 columns,
                                // row 2, column 3 is frame 2 * 8 + 3 = 19. The table below inverts
                                // this formula, so both must use the same Columns value.
                                var frameIndex = row * Model.Sheet.Columns + col;
                                // This is a linear search per cell, so an R × C sheet with D
                                // definitions costs up to R * C * D comparisons. If several
                                // definitions share a frame, the first one in list order decides
                                // the cell's colour and the id passed to the editor.
                                var tileDef = Model.TileDefinitions.FirstOrDefault(t => t.FrameIndex == frameIndex);
                                var hasDefinition = tileDef != null;
                                // Undefined cells stay transparent and only the hover styles
                                // reveal them. The null-forgiving operator is covered by the
                                // hasDefinition check.
                                var tileColor = hasDefinition ? GetTileTypeColor(tileDef!.Type) : "transparent";

#line default
#line hidden
#nullable disable

        WriteLiteral("                                <div class=\"absolute cursor-pointer border border-gra" +
        "y-600/30 hover:border-yellow-400 hover:bg-yellow-400/30 transition-all\"");

        BeginWriteAttribute("style", "\n                                     style=\"", 9024, "\"", 9250, 15);
        WriteAttributeValue("", 9069, "left:", 9069, 5, true);
        // Cells are placed at col * TileWidth and row * TileHeight, assuming no spacing or margin
        // between tiles in the image. Example: with 16-pixel tiles, column 3, row 2 sits at left
        // 48px, top 32px.
        WriteAttributeValue(" ", 9074, 

#nullable restore
#line 174 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                                        (col * Model.Sheet.TileWidth)

#line default
#line hidden
#nullable disable
        , 9075, 30, false);
        WriteAttributeValue("", 9105, "px;", 9105, 3, true);
        WriteAttributeValue(" ", 9108, "top:", 9109, 5, true);
        WriteAttributeValue(" ", 9113, 

#nullable restore
#line 174 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                                                               (row * Model.Sheet.TileHeight)

#line default
#line hidden
#nullable disable
        , 9114, 31, false);
        WriteAttributeValue("", 9145, "px;", 9145, 3, true);
        WriteAttributeValue(" ", 9148, "width:", 9149, 7, true);
        WriteAttributeValue(" ", 9155, 

#nullable restore
#line 174 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                                                                                             Model.Sheet.TileWidth

#line default
#line hidden
#nullable disable
        , 9156, 24, false);
        WriteAttributeValue("", 9180, "px;", 9180, 3, true);
        WriteAttributeValue(" ", 9183, "height:", 9184, 8, true);
        WriteAttributeValue(" ", 9191, 

#nullable restore
#line 174 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                                                                                                                        Model.Sheet.TileHeight

#line default
#line hidden
#nullable disable
        , 9192, 25, false);
        WriteAttributeValue("", 9217, "px;", 9217, 3, true);
        WriteAttributeValue(" ", 9220, "background-color:", 9221, 18, true);
        WriteAttributeValue(" ", 9238, 

#nullable restore
#line 174 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                                                                                                                                              tileColor

#line default
#line hidden
#nullable disable
        , 9239, 10, false);
        WriteAttributeValue("", 9249, ";", 9249, 1, true);
        EndWriteAttribute();
        BeginWriteAttribute("onclick", "\n                                     onclick=\"", 9251, "\"", 9346, 5);
        WriteAttributeValue("", 9298, "openTileEditor(", 9298, 15, true);
        // The arguments are the frame index and the definition id. 0 stands for a frame that has
        // no definition yet.
        WriteAttributeValue("", 9313, 

#nullable restore
#line 175 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                                 frameIndex

#line default
#line hidden
#nullable disable
        , 9313, 11, false);
        WriteAttributeValue("", 9324, ",", 9324, 1, true);
        WriteAttributeValue(" ", 9325, 

#nullable restore
#line 175 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                                     tileDef?.Id ?? 0

#line default
#line hidden
#nullable disable
        , 9326, 19, false);
        WriteAttributeValue("", 9345, ")", 9345, 1, true);
        EndWriteAttribute();
        BeginWriteAttribute("title", "\n                                     title=\"", 9347, "\"", 9454, 3);
        WriteAttributeValue("", 9392, "Frame", 9392, 5, true);
        WriteAttributeValue(" ", 9397, 

#nullable restore
#line 176 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                                   frameIndex

#line default
#line hidden
#nullable disable
        , 9398, 11, false);
        // Defined tiles get a title like "Frame 19 (Wall)". Undefined ones show only "Frame 19".
        WriteAttributeValue(" ", 9409, 

#nullable restore
#line 176 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                                               hasDefinition ? $"({tileDef.Type})" : ""

#line default
#line hidden
#nullable disable
        , 9410, 44, false);
        EndWriteAttribute();
        WriteLiteral(">\n                                </div>\n");

        
        #nullable restore
#line 178 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                            }
                        }

#line default
#line hidden
#nullable disable

        WriteLiteral("                    </div>\n");

        
        #nullable restore
#line 181 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                }

#line default
#line hidden
#nullable disable

        WriteLiteral(@"            </div>
        </div>
        
        <!-- Tile Type Legend -->
        <div class=""mt-3 flex flex-wrap gap-1 md:gap-2 text-xs"">
            <span class=""text-gray-400"">Legend:</span>
            <span class=""px-1.5 py-0.5 rounded"" style=""background-color: rgba(34, 197, 94, 0.3);"">Floor</span>
            <span class=""px-1.5 py-0.5 rounded"" style=""background-color: rgba(239, 68, 68, 0.3);"">Wall</span>
            <span class=""px-1.5 py-0.5 rounded"" style=""background-color: rgba(168, 85, 247, 0.3);"">Door</span>
            <span class=""px-1.5 py-0.5 rounded"" style=""background-color: rgba(59, 130, 246, 0.3);"">Water</span>
            <span class=""px-1.5 py-0.5 rounded"" style=""background-color: rgba(249, 115, 22, 0.3);"">Lava</span>
            <span class=""px-1.5 py-0.5 rounded"" style=""background-color: rgba(234, 179, 8, 0.3);"">Spawn</span>
        </div>
        
        <!-- Defined Tiles Table -->
");

        
        #nullable restore
#line 199 "Services/Admin/Pages/TileMaps/Edit.cshtml"
         // The table and its heading are skipped entirely when there are no definitions.
         if (Model.TileDefinitions.Count > 0)
        {

#line default
#line hidden
#nullable disable

        WriteLiteral(@"            <div class=""mt-6"">
                <h3 class=""text-base md:text-lg font-semibold text-white mb-3"">Defined Tiles (");

        
        #nullable restore
#line 202 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                                                                 Write(Model.TileDefinitions.Count);

#line default
#line hidden
#nullable disable

        WriteLiteral(@")</h3>
                <div class=""overflow-x-auto -mx-4 md:mx-0"">
                    <table class=""w-full text-xs md:text-sm min-w-[700px]"">
                        <thead>
                            <tr class=""text-left text-gray-400 border-b border-gray-700"">
                                <th class=""p-2"">#</th>
                                <th class=""p-2"">Preview</th>
                                <th class=""p-2"">Name</th>
                                <th class=""p-2"">Type</th>
                                <th class=""p-2"">Sockets</th>
                                <th class=""p-2"">Props</th>
                                <th class=""p-2"">Actions</th>
                            </tr>
                        </thead>
                        <tbody>
");

        
        #nullable restore
#line 221 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                             // Only the first 50 definitions, in list order, get a table row. The
                             // grid above still colours all of them, and the note after the table
                             // reports the full count.
                             foreach (var tile in Model.TileDefinitions.Take(50))
                            {
                                // This inverts row * Columns + col. Example: frame 19 with 8
                                // columns gives column 19 % 8 = 3 and row 19 / 8 = 2. Columns must
                                // be at least 1 whenever definitions exist, because with 0 both
                                // operators throw DivideByZeroException.
                                var tileCol = tile.FrameIndex % Model.Sheet.Columns;
                                var tileRow = tile.FrameIndex / Model.Sheet.Columns;

#line default
#line hidden
#nullable disable

        WriteLiteral(@"                                <tr class=""border-b border-gray-800 hover:bg-gray-800/50"">
                                    <td class=""p-2 text-gray-300"">");

        
        #nullable restore
#line 225 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                                           Write(tile.FrameIndex);

#line default
#line hidden
#nullable disable

        WriteLiteral(@"</td>
                                    <td class=""p-2"">
                                        <div class=""w-6 h-6 md:w-8 md:h-8 bg-gray-900 overflow-hidden"" style=""image-rendering: pixelated;"">
                                            <div");

        // The whole sheet is used as the background and shifted by negative offsets so the frame's
        // top-left corner lands in the box. It is then scaled from the top-left.
        BeginWriteAttribute("style", " style=\"", 12234, "\"", 12519, 24);
        WriteAttributeValue("", 12242, "width:", 12242, 6, true);
        WriteAttributeValue(" ", 12248, 

#nullable restore
#line 228 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                                                       Model.Sheet.TileWidth

#line default
#line hidden
#nullable disable
        , 12249, 24, false);
        WriteAttributeValue("", 12273, "px;", 12273, 3, true);
        WriteAttributeValue(" ", 12276, "height:", 12277, 8, true);
        WriteAttributeValue(" ", 12284, 

#nullable restore
#line 228 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                                                                                         Model.Sheet.TileHeight

#line default
#line hidden
#nullable disable
        , 12285, 25, false);
        WriteAttributeValue("", 12310, "px;", 12310, 3, true);
        WriteAttributeValue(" ", 12313, "background-image:", 12314, 18, true);
        WriteAttributeValue(" ", 12331, "url(\'", 12332, 6, true);
        WriteAttributeValue("", 12337, 

#nullable restore
#line 228 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                                                                                                                                              imageUrl

#line default
#line hidden
#nullable disable
        , 12337, 9, false);
        WriteAttributeValue("", 12346, "\');", 12346, 3, true);
        WriteAttributeValue(" ", 12349, "background-position:", 12350, 21, true);
        WriteAttributeValue(" ", 12370, "-", 12371, 2, true);
        WriteAttributeValue("", 12372, 

#nullable restore
#line 228 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                                                                                                                                                                                      (tileCol * Model.Sheet.TileWidth)

#line default
#line hidden
#nullable disable
        , 12372, 30, false);
        WriteAttributeValue("", 12402, "px", 12402, 2, true);
        WriteAttributeValue(" ", 12404, "-", 12405, 2, true);
        WriteAttributeValue("", 12406, 

#nullable restore
#line 228 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                                                                                                                                                                                                                          (tileRow * Model.Sheet.TileHeight)

#line default
#line hidden
#nullable disable
        , 12406, 31, false);
        WriteAttributeValue("", 12437, "px;", 12437, 3, true);
        WriteAttributeValue(" ", 12440, "transform:", 12441, 11, true);
        WriteAttributeValue(" ", 12451, "scale(", 12452, 7, true);
        // 24.0 forces floating-point division, so tiles wider than 24 pixels shrink instead of
        // collapsing to a factor of 0. Example: width 16 gives a factor of 1.5, and width 32 gives
        // 0.75. Height uses the same factor, which keeps the tile's aspect ratio.
        WriteAttributeValue("", 12458, 

#nullable restore
#line 228 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                                                                                                                                                                                                                                                                          (24.0 / Model.Sheet.TileWidth)

#line default
#line hidden
#nullable disable
        , 12458, 31, false);
        WriteAttributeValue("", 12489, ");", 12489, 2, true);
        WriteAttributeValue(" ", 12491, "transform-origin:", 12492, 18, true);
        WriteAttributeValue(" ", 12509, "top", 12510, 4, true);
        WriteAttributeValue(" ", 12513, "left;", 12514, 6, true);
        EndWriteAttribute();
        WriteLiteral("></div>\n                                        </div>\n" +
        "                                    </td>\n                                    <td class=\"p-" +
        "2 text-gray-300 max-w-[100px] truncate\">");

        
        #nullable restore
#line 233 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                                                                     // Definitions without a name show "-".
                                                                                     Write(tile.Name ?? "-");

#line default
#line hidden
#nullable disable

        WriteLiteral("</td>\n                                    <td class=\"p-2\">\n                 " +
        "                       <span class=\"px-1.5 py-0.5 text-xs rounded\"");

        BeginWriteAttribute("style", " style=\"", 12867, "\"", 12922, 3);
        WriteAttributeValue("", 12875, "background-color:", 12875, 17, true);
        WriteAttributeValue(" ", 12892, 

#nullable restore
#line 234 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                                      GetTileTypeColor(tile.Type)

#line default
#line hidden
#nullable disable
        , 12893, 28, false);
        WriteAttributeValue("", 12921, ";", 12921, 1, true);
        EndWriteAttribute();
        WriteLiteral(">");

        
        #nullable restore
#line 234 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                                                                                                   Write(tile.Type);

#line default
#line hidden
#nullable disable

        WriteLiteral("</span>\n                                    </td>\n                                " +
        "    <td class=\"p-2 text-xs\">\n                                        <span");

        BeginWriteAttribute("class", " class=\"", 13090, "\"", 13132, 1);

#nullable restore
#line 237 "Services/Admin/Pages/TileMaps/Edit.cshtml"
WriteAttributeValue("", 13098, GetSocketBadgeClass(tile.SocketN), 13098, 34, false);

#line default
#line hidden
#nullable disable

        EndWriteAttribute();
        WriteLiteral(" title=\"North\">N</span>\n                                        <span");

        BeginWriteAttribute("class", " class=\"", 13202, "\"", 13244, 1);

#nullable restore
#line 238 "Services/Admin/Pages/TileMaps/Edit.cshtml"
WriteAttributeValue("", 13210, GetSocketBadgeClass(tile.SocketE), 13210, 34, false);

#line default
#line hidden
#nullable disable

        EndWriteAttribute();
        WriteLiteral(" title=\"East\">E</span>\n                                        <span");

        BeginWriteAttribute("class", " class=\"", 13313, "\"", 13355, 1);

#nullable restore
#line 239 "Services/Admin/Pages/TileMaps/Edit.cshtml"
WriteAttributeValue("", 13321, GetSocketBadgeClass(tile.SocketS), 13321, 34, false);

#line default
#line hidden
#nullable disable

        EndWriteAttribute();
        WriteLiteral(" title=\"South\">S</span>\n                                        <span");

        BeginWriteAttribute("class", " class=\"", 13425, "\"", 13467, 1);

#nullable restore
#line 240 "Services/Admin/Pages/TileMaps/Edit.cshtml"
WriteAttributeValue("", 13433, GetSocketBadgeClass(tile.SocketW), 13433, 34, false);

#line default
#line hidden
#nullable disable

        EndWriteAttribute();
        WriteLiteral(@" title=""West"">W</span>
                                    </td>
                                    <td class=""p-2 text-xs"">
");

        
        #nullable restore
#line 243 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                         // Flag letters: W means walkable, P blocks projectiles,
                                         // and L blocks line of sight. Each letter appears only
                                         // when its flag is set.
                                         if (tile.IsWalkable)
                                        {

#line default
#line hidden
#nullable disable

        WriteLiteral(" <span class=\"text-green-400\" title=\"Walkable\">W</span> ");

        
        #nullable restore
#line 244 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                        }
                                        if (tile.BlocksProjectiles)
                                        {

#line default
#line hidden
#nullable disable

        WriteLiteral(" <span class=\"text-red-400\" title=\"Blocks Projectiles\">P</span> ");

        
        #nullable restore
#line 246 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                        }
                                        if (tile.BlocksLineOfSight)
                                        {

#line default
#line hidden
#nullable disable

        WriteLiteral(" <span class=\"text-yellow-400\" title=\"Blocks LOS\">L</span> ");

        
        #nullable restore
#line 248 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                        }

#line default
#line hidden
#nullable disable

        WriteLiteral(@"                                    </td>
                                    <td class=""p-2"">
                                        <button");

        BeginWriteAttribute("onclick", " onclick=\"", 14124, "\"", 14176, 5);
        WriteAttributeValue("", 14134, "openTileEditor(", 14134, 15, true);
        WriteAttributeValue("", 14149, 

#nullable restore
#line 250 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                                     tile.FrameIndex

#line default
#line hidden
#nullable disable
        , 14149, 16, false);
        WriteAttributeValue("", 14165, ",", 14165, 1, true);
        WriteAttributeValue(" ", 14166, 

#nullable restore
#line 250 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                                                       tile.Id

#line default
#line hidden
#nullable disable
        , 14167, 8, false);
        WriteAttributeValue("", 14175, ")", 14175, 1, true);
        EndWriteAttribute();
        WriteLiteral(" class=\"text-blue-400 hover:text-blue-300 mr-1\">Edit</button>\n                     " +
        "                   ");

        __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "dca533e1a2116838f9b471f6bb9df5e413ea113de64ef501bfe545a886f4c26971804", async() => {
            // The handler reads tileId for the row and sheetId for its redirect back to this sheet.
            WriteLiteral("<input type=\"hidden\" name=\"tileId\" value=\"");
            Write(tile.Id);
            WriteLiteral("\" /><input type=\"hidden\" name=\"sheetId\" value=\"");
            Write(Model.Sheet.Id);
            WriteLiteral("\" />");
            // If confirm returns false, the submit is cancelled.
            WriteLiteral("<button type=\"submit\" class=\"text-red-400 hover:text-red-300\" onclick=\"return confirm(\'Delete this tile definition?\');\">Del</button>");
        }
        );
        __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
        __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
        __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_12.Value;
        __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_12);
        __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.PageHandler = (string)__tagHelperAttribute_19.Value;
        __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_19);
        __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_18);
        await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
        if (!__tagHelperExecutionContext.Output.IsContentModified)
        {
            await __tagHelperExecutionContext.SetOutputContentAsync();
        }
        Write(__tagHelperExecutionContext.Output);
        __tagHelperExecutionContext = __tagHelperScopeManager.End();
        WriteLiteral("\n                                    </td>\n                                </tr>" +
        "\n");

        
        #nullable restore
#line 254 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                            }

#line default
#line hidden
#nullable disable

        WriteLiteral("                        </tbody>\n                    </table>\n");

        
        #nullable restore
#line 257 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                     // This notice pairs with Take(50) above, so change both together.
                     if (Model.TileDefinitions.Count > 50)
                    {

#line default
#line hidden
#nullable disable

        WriteLiteral("                        <p class=\"text-gray-500 text-xs p-2\">Showing first 50 " +
        "of ");

        
        #nullable restore
#line 259 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                                                        Write(Model.TileDefinitions.Count);

#line default
#line hidden
#nullable disable

        WriteLiteral(" tiles</p>\n");

        
        #nullable restore
#line 260 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                    }

#line default
#line hidden
#nullable disable

        WriteLiteral("                </div>\n            </div>\n");

        
        #nullable restore
#line 263 "Services/Admin/Pages/TileMaps/Edit.cshtml"
        }

#line default
#line hidden
#nullable disable

        WriteLiteral("    </div>\n");

        
        #nullable restore
#line 265 "Services/Admin/Pages/TileMaps/Edit.cshtml"
}

#line default
#line hidden
#nullable disable

        // The modal starts hidden and is shown by swapping the hidden class for flex.
        WriteLiteral(@"
<!-- Tile Editor Modal -->
<div id=""tileEditorModal"" class=""fixed inset-0 bg-black/50 z-50 hidden items-center justify-center p-4"">
    <div class=""bg-gray-900 rounded-xl shadow-xl p-4 md:p-6 w-full max-w-lg border border-gray-700 max-h-[90vh] overflow-y-auto"">
        <h3 class=""text-lg font-semibold text-white mb-4"">Edit Tile <span id=""modalFrameIndex""></span></h3>
        
        ");

        __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "dca533e1a2116838f9b471f6bb9df5e413ea113de64ef501bfe545a886f4c26976974", async() => {
            WriteLiteral(@"
            <input type=""hidden"" name=""sheetId"" value=""");
            Write(Model.Sheet.Id);
            WriteLiteral(@""" />
            <input type=""hidden"" name=""tileDefId"" id=""tileDefId"" />
            <input type=""hidden"" name=""frameIndex"" id=""tileFrameIndex"" />
            
            <div class=""grid grid-cols-2 gap-3 md:gap-4"">
                <div>
                    <label class=""block text-sm text-gray-400 mb-1"">Name</label>
                    <input type=""text"" name=""name"" id=""tileName"" class=""input w-full"" placeholder=""e.g., Stone Wall"" />
                </div>
                <div>
                    <label class=""block text-sm text-gray-400 mb-1"">Type *</label>
                    <select name=""type"" id=""tileType"" class=""input w-full"" required>
");

            WriteLiteral("                        ");

#nullable restore
#line 282 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                   // Html.Raw skips encoding here. The text comes only from enum member names,
                   // which are C# identifiers and contain no quotes or angle brackets.
                   Write(Html.Raw(string.Join("", tileTypes.Select(t => $"<option value=\"{t}\">{t}</option>"))));

#line default
#line hidden
#nullable disable

            WriteLiteral(@"
                    </select>
                </div>
            </div>
            
            <div class=""grid grid-cols-3 gap-2 md:gap-4"">
                <div>
                    <label class=""block text-sm text-gray-400 mb-1"">North Socket</label>
                    <select name=""socketN"" id=""tileSocketN"" class=""input w-full text-sm"">
");

            WriteLiteral("                        ");

#nullable restore
#line 292 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                   // The same socket list is emitted for all four edges, so each select offers
                   // identical choices.
                   Write(Html.Raw(string.Join("", socketTypes.Select(s => $"<option value=\"{s}\">{s}</option>"))));

#line default
#line hidden
#nullable disable

            WriteLiteral(@"
                    </select>
                </div>
                <div>
                    <label class=""block text-sm text-gray-400 mb-1"">East Socket</label>
                    <select name=""socketE"" id=""tileSocketE"" class=""input w-full text-sm"">
");

            WriteLiteral("                        ");

#nullable restore
#line 298 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                   Write(Html.Raw(string.Join("", socketTypes.Select(s => $"<option value=\"{s}\">{s}</option>"))));

#line default
#line hidden
#nullable disable

            WriteLiteral(@"
                    </select>
                </div>
                <div>
                    <label class=""block text-sm text-gray-400 mb-1"">South Socket</label>
                    <select name=""socketS"" id=""tileSocketS"" class=""input w-full text-sm"">
");

            WriteLiteral("                        ");

#nullable restore
#line 304 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                   Write(Html.Raw(string.Join("", socketTypes.Select(s => $"<option value=\"{s}\">{s}</option>"))));

#line default
#line hidden
#nullable disable

            WriteLiteral(@"
                    </select>
                </div>
                <div>
                    <label class=""block text-sm text-gray-400 mb-1"">West Socket</label>
                    <select name=""socketW"" id=""tileSocketW"" class=""input w-full text-sm"">
");

            WriteLiteral("                        ");

#nullable restore
#line 310 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                   Write(Html.Raw(string.Join("", socketTypes.Select(s => $"<option value=\"{s}\">{s}</option>"))));

#line default
#line hidden
#nullable disable

            // Ticked checkboxes send "true" and unticked ones send nothing at all. The min and max
            // on priority are checked only by the browser.
            WriteLiteral(@"
                    </select>
                </div>
                <div class="""">
                    <label class=""block text-sm text-gray-400 mb-1"">Priority</label>
                    <input type=""number"" name=""priority"" id=""tilePriority"" class=""input w-full text-sm"" min=""0"" max=""999"" value=""0"" />
                </div>
            </div>
            
            <div class=""space-y-2"">
                <div class=""flex items-center gap-2"">
                    <input type=""checkbox"" name=""isWalkable"" id=""tileIsWalkable"" class=""rounded"" value=""true"" />
                    <label for=""tileIsWalkable"" class=""text-gray-300"">Walkable</label>
                </div>
                <div class=""flex items-center gap-2"">
                    <input type=""checkbox"" name=""blocksProjectiles"" id=""tileBlocksProjectiles"" class=""rounded"" value=""true"" />
                    <label for=""tileBlocksProjectiles"" class=""text-gray-300"">Blocks Projectiles</label>
                </div>
                <div class=""flex items-center gap-2"">
                    <input type=""checkbox"" name=""blocksLineOfSight"" id=""tileBlocksLOS"" class=""rounded"" value=""true"" />
                    <label for=""tileBlocksLOS"" class=""text-gray-300"">Blocks Line of Sight</label>
                </div>
            </div>
            
            <div class=""flex justify-between items-center pt-4"">
                <button type=""button"" onclick=""closeTileEditor()"" class=""btn btn-secondary text-sm"">Cancel</button>
                <button type=""submit"" asp-page-handler=""SaveTile"" class=""btn btn-primary text-sm"">Save Tile</button>
            </div>
        ");
        }
        );
        __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
        __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
        __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_12.Value;
        __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_12);
        __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.PageHandler = (string)__tagHelperAttribute_22.Value;
        __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_22);
        await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
        if (!__tagHelperExecutionContext.Output.IsContentModified)
        {
            await __tagHelperExecutionContext.SetOutputContentAsync();
        }
        Write(__tagHelperExecutionContext.Output);
        __tagHelperExecutionContext = __tagHelperScopeManager.End();
        WriteLiteral(@"
    </div>
</div>

<!-- CDN Browser Modal -->
<div id=""cdnBrowserModal"" class=""fixed inset-0 bg-black/50 z-50 hidden items-center justify-center p-4"">
    <div class=""bg-gray-900 rounded-xl shadow-xl p-4 md:p-6 w-full max-w-2xl border border-gray-700 max-h-[90vh] overflow-hidden flex flex-col"">
        <h3 class=""text-lg font-semibold text-white mb-4"">Select TileMap from CDN</h3>
        <div class=""flex-1 overflow-y-auto grid grid-cols-2 md:grid-cols-3 gap-2 md:gap-3"">
");

        
        #nullable restore
#line 354 "Services/Admin/Pages/TileMaps/Edit.cshtml"
             // One button is rendered per uploaded image, and each resolves its own thumbnail URL.
             foreach (var asset in Model.CdnImages)
            {
                // This is the same join as for imageUrl at the top, but without the "http" check,
                // so DownloadPath is always treated as relative. Keep the two rules in step, or a
                // thumbnail here and the sheet preview will resolve different URLs for the same
                // stored path.
                var assetUrl = Model.CdnBaseUrl.TrimEnd('/');
                if (!assetUrl.EndsWith("/downloads")) assetUrl += "/downloads";
                assetUrl = assetUrl + "/" + asset.DownloadPath.TrimStart('/');

#line default
#line hidden
#nullable disable

        WriteLiteral("                <button type=\"button\"");

        BeginWriteAttribute("onclick", " onclick=\"", 24367, "\"", 24414, 3);
        WriteAttributeValue("", 24377, "selectCdnImage(\'", 24377, 16, true);

#nullable restore
#line 357 "Services/Admin/Pages/TileMaps/Edit.cshtml"
// The relative DownloadPath goes to the click handler, not assetUrl. What gets stored is therefore
// the path, and the CDN root is added again each time the page is rendered.
WriteAttributeValue("", 24393, System.Text.Encodings.Web.JavaScriptEncoder.Default.Encode(asset.DownloadPath), 24393, 19, false);

#line default
#line hidden
#nullable disable

        WriteAttributeValue("", 24412, "\')", 24412, 2, true);
        EndWriteAttribute();
        WriteLiteral(" class=\"p-2 bg-gray-800 rounded-lg hover:bg-gray-700 text-left\">\n                    <img");

        BeginWriteAttribute("src", " src=\"", 24504, "\"", 24519, 1);

#nullable restore
#line 358 "Services/Admin/Pages/TileMaps/Edit.cshtml"
WriteAttributeValue("", 24510, assetUrl, 24510, 9, false);

#line default
#line hidden
#nullable disable

        EndWriteAttribute();
        BeginWriteAttribute("alt", " alt=\"", 24520, "\"", 24541, 1);

#nullable restore
#line 358 "Services/Admin/Pages/TileMaps/Edit.cshtml"
WriteAttributeValue("", 24526, asset.FilePath, 24526, 15, false);

#line default
#line hidden
#nullable disable

        EndWriteAttribute();
        // The fallback is an inline data URI, so a missing asset shows a marker without making
        // another request.
        WriteLiteral(" class=\"w-full h-16 md:h-20 object-contain mb-1\" style=\"image-rendering: pixelated" +
        ";\" onerror=\"this.src=\'data:image/svg+xml,<svg xmlns=%22http://www.w3.org/2000/svg%" +
        "22 viewBox=%220 0 100 100%22><text y=%22.9em%22 font-size=%2290%22>❌</text></svg>\';\" " +
        "/>\n                    <p class=\"text-xs text-gray-400 truncate\">");

        
        #nullable restore
#line 359 "Services/Admin/Pages/TileMaps/Edit.cshtml"
                                         Write(asset.FilePath);

#line default
#line hidden
#nullable disable

        WriteLiteral("</p>\n                </button>\n");

        
        #nullable restore
#line 361 "Services/Admin/Pages/TileMaps/Edit.cshtml"
            }
            // This runs after the loop, so the empty-state text appears only when no buttons were
            // produced.
            if (Model.CdnImages.Count == 0)
            {

#line default
#line hidden
#nullable disable

        WriteLiteral("                <p class=\"col-span-full text-gray-500 text-center py-8\">No tilemap im" +
        "ages found. Upload images to textures/tilemaps/ in CDN Assets.</p>\n");

        
        #nullable restore
#line 365 "Services/Admin/Pages/TileMaps/Edit.cshtml"
            }

#line default
#line hidden
#nullable disable

        WriteLiteral(@"        </div>
        <div class=""flex justify-end pt-4"">
            <button type=""button"" onclick=""closeCdnBrowser()"" class=""btn btn-secondary text-sm"">Cancel</button>
        </div>
    </div>
</div>

");

        DefineSection("Scripts", async() => {
            WriteLiteral(@"
    <script>
        // Pass PHP-like variables to JavaScript
        window.sheetColumns = ");
            Write(Model.Sheet.Columns);
            WriteLiteral(";\n        window.sheetRows = ");
            Write(Model.Sheet.Rows);
            WriteLiteral(";\n        window.tileWidth = ");
            Write(Model.Sheet.TileWidth);
            WriteLiteral(";\n        window.tileHeight = ");
            Write(Model.Sheet.TileHeight);
            WriteLiteral(@";
        
        // Grid overlay for sheet preview
        const previewImg = document.getElementById('sheetPreview');
        const overlay = document.getElementById('gridOverlay');
        
        if (previewImg && overlay) {
            previewImg.onload = () => {
                overlay.width = previewImg.width;
                overlay.height = previewImg.height;
                const ctx = overlay.getContext('2d');
                const cols = window.sheetColumns;
                const rows = window.sheetRows;
                const tileW = window.tileWidth;
                const tileH = window.tileHeight;
                
                // Draw grid lines
                ctx.strokeStyle = 'rgba(255, 255, 0, 0.5)';
                ctx.lineWidth = 1;
                
                for (let col = 0; col <= cols; col++) {
                    ctx.beginPath();
                    ctx.moveTo(col * tileW, 0);
                    ctx.lineTo(col * tileW, rows * tileH);
                    ctx.stroke();
                }
                
                for (let row = 0; row <= rows; row++) {
                    ctx.beginPath();
                    ctx.moveTo(0, row * tileH);
                    ctx.lineTo(cols * tileW, row * tileH);
                    ctx.stroke();
                }
            };
            
            if (previewImg.complete) previewImg.onload();
        }
        
        // Tile editor modal functions
        function openTileEditor(frameIndex, tileDefId) {
            const modal = document.getElementById('tileEditorModal');
            document.getElementById('modalFrameIndex').textContent = '#' + frameIndex;
            document.getElementById('tileFrameIndex').value = frameIndex;
            document.getElementById('tileDefId').value = tileDefId || 0;
            
            // Clear all fields
            document.getElementById('tileName').value = '';
            document.getElementById('tileType').value = 'Floor';
            document.getElementById('tileSocketN').value = 'None';
            document.getElementById('tileSocketE').value = 'None';
            document.getElementById('tileSocketS').value = 'None';
            document.getElementById('tileSocketW').value = 'None';
            document.getElementById('tilePriority').value = '0';
            document.getElementById('tileIsWalkable').checked = false;
            document.getElementById('tileBlocksProjectiles').checked = false;
            document.getElementById('tileBlocksLOS').checked = false;
            
            // Load existing data if editing
");
            if (Model.TileDefinitions.Count > 0)
            {
                WriteLiteral("            const tiles = ");
                Write(Html.Raw(System.Text.Json.JsonSerializer.Serialize(Model.TileDefinitions.Select(t => new { t.FrameIndex, t.Name, Type = t.Type.ToString(), SocketN = t.SocketN.ToString(), SocketE = t.SocketE.ToString(), SocketS = t.SocketS.ToString(), SocketW = t.SocketW.ToString(), t.IsWalkable, t.BlocksProjectiles, t.BlocksLineOfSight, t.Priority, t.Id }))));
                WriteLiteral(@";
            const tile = tiles.find(t => t.FrameIndex === frameIndex);
            if (tile) {
                document.getElementById('tileName').value = tile.Name || '';
                document.getElementById('tileType').value = tile.Type || 'Floor';
                document.getElementById('tileSocketN').value = tile.SocketN || 'None';
                document.getElementById('tileSocketE').value = tile.SocketE || 'None';
                document.getElementById('tileSocketS').value = tile.SocketS || 'None';
                document.getElementById('tileSocketW').value = tile.SocketW || 'None';
                document.getElementById('tilePriority').value = tile.Priority || '0';
                document.getElementById('tileIsWalkable').checked = tile.IsWalkable || false;
                document.getElementById('tileBlocksProjectiles').checked = tile.BlocksProjectiles || false;
                document.getElementById('tileBlocksLOS').checked = tile.BlocksLineOfSight || false;
            }
");
            }
            WriteLiteral(@"
            
            modal.classList.remove('hidden');
            modal.classList.add('flex');
        }
        
        function closeTileEditor() {
            const modal = document.getElementById('tileEditorModal');
            modal.classList.add('hidden');
            modal.classList.remove('flex');
        }
        
        // CDN browser functions
        function openCdnBrowser() {
            const modal = document.getElementById('cdnBrowserModal');
            modal.classList.remove('hidden');
            modal.classList.add('flex');
        }
        
        function closeCdnBrowser() {
            const modal = document.getElementById('cdnBrowserModal');
            modal.classList.add('hidden');
            modal.classList.remove('flex');
        }
        
        function selectCdnImage(path) {
            document.getElementById('Sheet_CdnPath').value = path;
            closeCdnBrowser();
        }
    </script>
");
        }
        );
        WriteLiteral("\n");
            
        #line 479 "Services/Admin/Pages/TileMaps/Edit.cshtml"
           // These colours must match the legend spans written above. Any type without its own
           // entry falls back to gray.
           string GetTileTypeColor(TileType t) => t switch
            {
                TileType.Floor => "rgba(34, 197, 94, 0.3)",
                TileType.Wall => "rgba(239, 68, 68, 0.3)",
                TileType.Door => "rgba(168, 85, 247, 0.3)",
                TileType.Water => "rgba(59, 130, 246, 0.3)",
                TileType.Lava => "rgba(249, 115, 22, 0.3)",
                TileType.Spawn => "rgba(234, 179, 8, 0.3)",
                _ => "rgba(156, 163, 175, 0.3)"
            };

#line default
#line hidden
#nullable disable

#nullable restore
#line 489 "Services/Admin/Pages/TileMaps/Edit.cshtml"
            // Any socket other than None counts as connected and shows green.
            string GetSocketBadgeClass(SocketType s) => s != SocketType.None
                ? "bg-green-500 px-1 rounded"
                : "bg-gray-600 px-1 rounded";

#line default
#line hidden
#nullable disable

    }

    #pragma warning restore 1998
}
