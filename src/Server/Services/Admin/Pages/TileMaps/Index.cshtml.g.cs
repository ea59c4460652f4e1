[assembly: Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItem(typeof(Server.Services.Admin.Pages.TileMaps.Services_Admin_Pages_TileMaps_Index), "mvc.1.0.razor-page", "/Services/Admin/Pages/TileMaps/Index.cshtml")]

namespace Server.Services.Admin.Pages.TileMaps
{
    #line default
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 1 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Index.cshtml"
    using Microsoft.AspNetCore.Mvc.RazorPages;

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("RouteTemplate", "/admin/tilemaps")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Services/Admin/Pages/TileMaps/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Services_Admin_Pages_TileMaps_Index : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #line hidden
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("method", "post", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-page-handler", "Delete", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("flex-1"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<IndexModel> Html { get; private set; } = default!;
        #nullable disable
        #nullable restore
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<IndexModel> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<IndexModel>)PageContext?.ViewData;
        public IndexModel Model => ViewData.Model;
        #line hidden
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            ViewData["Title"] = "TileMap Sheets";
            WriteLiteral("\n<div class=\"flex flex-col sm:flex-row sm:items-center justify-between gap-3 mb-4 md:mb-6\">\n    <div>\n        <h1 class=\"text-xl md:text-2xl font-bold text-white\">TileMap Sheets</h1>\n        <p class=\"text-gray-400 text-sm\">Manage tilemap sprite sheets for dungeon generation</p>\n    </div>\n    <a href=\"/admin/tilemaps/edit\" class=\"btn btn-primary text-sm\">+ New TileMap Sheet</a>\n</div>\n\n<div class=\"grid grid-cols-1 md:grid-cols-2 lg:grid-cols-3 gap-3 md:gap-4\">\n");
#nullable restore
#line 20 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Index.cshtml"
     foreach (var sheet in Model.Sheets)
    {
        // Build proper image URL from CDN + path
        var imageUrl = sheet.CdnPath;
        if (!string.IsNullOrEmpty(imageUrl) && !imageUrl.StartsWith("http"))
        {
            var baseUrl = Model.CdnBaseUrl.TrimEnd('/');
            if (!baseUrl.EndsWith("/downloads"))
            {
                baseUrl += "/downloads";
            }
            imageUrl = baseUrl + "/" + imageUrl.TrimStart('/');
        }

#line default
#line hidden
#nullable disable
            WriteLiteral("        <div class=\"card p-4\">\n            <div class=\"flex justify-between items-start mb-3\">\n                <div class=\"min-w-0 flex-1\">\n                    <h3 class=\"text-base md:text-lg font-semibold text-white truncate\">");
#nullable restore
#line 38 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Index.cshtml"
                                                                          Write(sheet.Name);

#line default
#line hidden
#nullable disable
            WriteLiteral("</h3>\n                    <p class=\"text-xs md:text-sm text-gray-400 truncate\">");
#nullable restore
#line 39 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Index.cshtml"
                                                                   Write(sheet.CdnPath);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</p>
                </div>
                <span");
            BeginWriteAttribute("class", " class=\"", 1333, "\"", 1466, 7);
            WriteAttributeValue("", 1341, "px-2", 1341, 4, true);
            WriteAttributeValue(" ", 1345, "py-0.5", 1346, 7, true);
            WriteAttributeValue(" ", 1352, "text-xs", 1353, 8, true);
            WriteAttributeValue(" ", 1360, "rounded", 1361, 8, true);
            WriteAttributeValue(" ", 1368, "flex-shrink-0", 1369, 14, true);
            WriteAttributeValue(" ", 1382, "ml-2", 1383, 5, true);
            WriteAttributeValue(" ", 1387, 
#nullable restore
#line 41 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Index.cshtml"
                                                   sheet.IsEnabled ? "bg-green-900 text-green-300" : "bg-red-900 text-red-300"

#line default
#line hidden
#nullable disable
            , 1388, 78, false);
            EndWriteAttribute();
            WriteLiteral(">\n                    ");
#nullable restore
#line 42 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Index.cshtml"
               Write(sheet.IsEnabled ? "On" : "Off");

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                </span>
            </div>
            
            <!-- Preview -->
            <div class=""mb-3 bg-gray-900 rounded-lg p-2 flex justify-center h-24 md:h-32 overflow-hidden"">
                <img");
            BeginWriteAttribute("src", " src=\"", 1735, "\"", 1750, 1);
#nullable restore
#line 47 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Index.cshtml"
WriteAttributeValue("", 1741, imageUrl, 1741, 9, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginWriteAttribute("alt", " \n                     alt=\"", 1751, "\"", 1790, 1);
#nullable restore
#line 48 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Index.cshtml"
WriteAttributeValue("", 1779, sheet.Name, 1779, 11, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(@" 
                     class=""max-h-full object-contain""
                     style=""image-rendering: pixelated;""
                     onerror=""this.src='data:image/svg+xml,<svg xmlns=%22http://www.w3.org/2000/svg%22 viewBox=%220 0 100 100%22><rect fill=%22%23374151%22 width=%22100%22 height=%22100%22/><text x=%2250%22 y=%2255%22 text-anchor=%22middle%22 fill=%22%239ca3af%22 font-size=%2212%22>No Image</text></svg>';"" />
            </div>
            
            <div class=""grid grid-cols-2 gap-1 text-xs md:text-sm mb-3"">
                <div>
                    <span class=""text-gray-500"">Sheet:</span>
                    <span class=""text-gray-300"">");
#nullable restore
#line 54 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Index.cshtml"
                                           Write(sheet.SheetWidth);

#line default
#line hidden
#nullable disable
            WriteLiteral("×");
#nullable restore
#line 54 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Index.cshtml"
                                                            Write(sheet.SheetHeight);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n                </div>\n                <div>\n                    <span class=\"text-gray-500\">Tile:</span>\n                    <span class=\"text-gray-300\">");
#nullable restore
#line 58 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Index.cshtml"
                                           Write(sheet.TileWidth);

#line default
#line hidden
#nullable disable
            WriteLiteral("×");
#nullable restore
#line 58 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Index.cshtml"
                                                           Write(sheet.TileHeight);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n                </div>\n                <div>\n                    <span class=\"text-gray-500\">Grid:</span>\n                    <span class=\"text-gray-300\">");
#nullable restore
#line 62 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Index.cshtml"
                                           Write(sheet.Columns);

#line default
#line hidden
#nullable disable
            WriteLiteral("×");
#nullable restore
#line 62 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Index.cshtml"
                                                          Write(sheet.Rows);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n                </div>\n                <div>\n                    <span class=\"text-gray-500\">Defined:</span>\n                    <span class=\"text-gray-300\">");
#nullable restore
#line 66 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Index.cshtml"
                                           Write(sheet.Tiles?.Count ?? 0);

#line default
#line hidden
#nullable disable
            WriteLiteral("/");
#nullable restore
#line 66 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Index.cshtml"
                                                              Write(sheet.TotalTiles);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n                </div>\n            </div>\n            \n");
#nullable restore
#line 70 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Index.cshtml"
             if (!string.IsNullOrEmpty(sheet.Tags))
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                <div class=\"flex flex-wrap gap-1 mb-3\">\n");
#nullable restore
#line 72 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Index.cshtml"
                     foreach (var tag in sheet.Tags.Split(',', StringSplitOptions.RemoveEmptyEntries).Take(3))
                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                        <span class=\"px-1.5 py-0.5 bg-blue-900/50 text-blue-300 text-xs rounded\">");
#nullable restore
#line 73 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Index.cshtml"
                                                                                                          Write(tag.Trim());

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n");
#nullable restore
#line 74 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Index.cshtml"
                    }

#line default
#line hidden
#nullable disable
#nullable restore
#line 74 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Index.cshtml"
                     if (sheet.Tags.Split(',').Length > 3)
                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                        <span class=\"text-gray-500 text-xs\">+");
#nullable restore
#line 75 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Index.cshtml"
                                                      Write(sheet.Tags.Split(',').Length - 3);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n");
#nullable restore
#line 76 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Index.cshtml"
                    }

#line default
#line hidden
#nullable disable
            WriteLiteral("                </div>\n");
#nullable restore
#line 78 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Index.cshtml"
            }

#line default
#line hidden
#nullable disable
            WriteLiteral("            \n            <div class=\"flex gap-2\">\n                <a");
            BeginWriteAttribute("href", " href=\"", 3850, "\"", 3890, 2);
            WriteAttributeValue("", 3857, "/admin/tilemaps/edit?id=", 3857, 24, true);
#nullable restore
#line 81 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Index.cshtml"
WriteAttributeValue("", 3881, sheet.Id, 3881, 9, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" class=\"btn btn-secondary flex-1 text-center text-sm py-1.5\">Edit</a>\n                ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "8c3223cc4d01d6ebcbb2524111ff64a18306eda669a4e5281906056b8170d81115135", async() => {
                WriteLiteral("\n                    <input type=\"hidden\" name=\"id\"");
                BeginWriteAttribute("value", " value=\"", 4089, "\"", 4106, 1);
#nullable restore
#line 83 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Index.cshtml"
WriteAttributeValue("", 4097, sheet.Id, 4097, 9, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" />
                    <button type=""submit"" class=""btn bg-red-600 hover:bg-red-700 w-full text-sm py-1.5"" 
                            onclick=""return confirm('Delete this tilemap sheet?')"">Delete</button>
                ");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.PageHandler = (string)__tagHelperAttribute_1.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_2);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n            </div>\n        </div>\n");
#nullable restore
#line 91 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Index.cshtml"
    }

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n\n");
#nullable restore
#line 95 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Index.cshtml"
if (Model.Sheets.Count == 0)
{

#line default
#line hidden
#nullable disable
            WriteLiteral("    <div class=\"card p-8 md:p-12 text-center\">\n        <p class=\"text-gray-400 mb-4\">No tilemap sheets yet.</p>\n        <a href=\"/admin/tilemaps/edit\" class=\"btn btn-primary\">Create Your First TileMap Sheet</a>\n    </div>\n");
#nullable restore
#line 99 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Index.cshtml"
}

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998
    }
}
