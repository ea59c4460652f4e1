#pragma warning disable 1591
[assembly: Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItem(typeof(Server.Services.Admin.Pages.Items.Services_Admin_Pages_Items_Edit), "mvc.1.0.razor-page", "/Services/Admin/Pages/Items/Edit.cshtml")]

namespace Server.Services.Admin.Pages.Items
{
    #line hidden
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 1 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
using DataServer.Data.Enums;

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("RouteTemplate", "/admin/items/edit")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Services/Admin/Pages/Items/Edit.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed partial class Services_Admin_Pages_Items_Edit : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    #nullable disable
    {
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("method", "post", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("space-y-6"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_3 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("id", new global::Microsoft.AspNetCore.Html.HtmlString("itemForm"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #line hidden
        #pragma warning disable 0649
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        #pragma warning restore 0649
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        #pragma warning disable 0169
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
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
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper;
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line 3 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
  
    ViewData["Title"] = Model.IsNew ? "Create Item" : $"Edit: {Model.Item.Name}";
    var isEquipment = Model.Item.Type is ItemType.Weapon or ItemType.Armor or ItemType.Accessory;
    var isWeapon = Model.Item.Type == ItemType.Weapon;
    var isConsumable = Model.Item.Type == ItemType.Consumable;

#line default
#line hidden
            WriteLiteral(@"
<div class=""space-y-6 max-w-5xl"">
    <div class=""flex items-center gap-4"">
        <a href=""/admin/items"" class=""p-2 hover:bg-gray-800 rounded-lg"">
            <svg class=""w-6 h-6 text-gray-400"" fill=""none"" stroke=""currentColor"" viewBox=""0 0 24 24"">
                <path stroke-linecap=""round"" stroke-linejoin=""round"" stroke-width=""2"" d=""M10 19l-7-7m0 0l7-7m-7 7h18""/>
            </svg>
        </a>
        <div>
            <h1 class=""text-3xl font-bold text-white"">");
#nullable restore
#line 19 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
                                                 Write(Model.IsNew ? "Create Item" : "Edit Item");

#line default
#line hidden
#nullable disable
            WriteLiteral("</h1>\n            <p class=\"text-gray-400 mt-1\">");
#nullable restore
#line 20 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
                                     Write(Model.IsNew ? "Add a new item definition" : $"ID: {Model.Item.Id}");

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>\n        </div>\n    </div>\n\n");
#nullable restore
#line 23 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
     if (!string.IsNullOrEmpty(Model.Message))
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("        <div");
            BeginWriteAttribute("class", " class=\"", 1149, "\"", 1300, 3);
            WriteAttributeValue("", 1157, "p-4", 1157, 3, true);
#nullable restore
#line 25 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue(" ", 1160, "rounded-lg", 1161, 11, true);

#line default
#line hidden
#nullable disable
#nullable restore
#line 25 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue(" ", 1171, Model.IsError ? "bg-red-900/50 border border-red-700 text-red-200" : "bg-green-900/50 border border-green-700 text-green-200", 1172, 128, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 25 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
                                                                                                                                                                                                                               Write(Model.Message);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n");
#nullable restore
#line 26 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
    }

#line default
#line hidden
#nullable disable
            WriteLiteral("\n    ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "1fcf0e20448481ec835a0f9e19d18d2ee290ddaaa3d3867594eaf8bdf8e403678059", async() => {
                WriteLiteral("\n        ");
#nullable restore
#line 28 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
   Write(Html.AntiForgeryToken());

#line default
#line hidden
#nullable disable
                WriteLiteral("\n        <input type=\"hidden\" name=\"Item.Id\"");
                BeginWriteAttribute("value", " value=\"", 1463, "\"", 1485, 1);
#nullable restore
#line 29 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 1471, Model.Item.Id, 1471, 14, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" />

        <!-- Basic Info -->
        <div class=""card"">
            <div class=""p-4 border-b border-gray-700""><h2 class=""text-lg font-semibold text-white"">Basic Information</h2></div>
            <div class=""p-6 grid grid-cols-1 md:grid-cols-2 lg:grid-cols-3 gap-6"">
                <div class=""lg:col-span-2""><label class=""label"">Name *</label><input type=""text"" name=""Item.Name""");
                BeginWriteAttribute("value", " value=\"", 1870, "\"", 1894, 1);
#nullable restore
#line 33 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 1878, Model.Item.Name, 1878, 16, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" class=""input"" required maxlength=""64"" /></div>
                <div>
                    <label class=""label"">Type *</label>
                    <select name=""Item.Type"" id=""itemType"" class=""input"" required onchange=""updateSections()"">
");
#nullable restore
#line 36 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
                         foreach (var t in Enum.GetValues<ItemType>())
                        {

#line default
#line hidden
#nullable disable
                WriteLiteral(" ");
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "1fcf0e20448481ec835a0f9e19d18d2ee290ddaaa3d3867594eaf8bdf8e4036710467", async() => {
                    Write(t);
                }
                );
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                BeginWriteTagHelperAttribute();
                WriteLiteral(t);
                __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
                __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "selected", 1, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                AddHtmlAttributeValue("", 2234, Model.Item.Type == t, 2234, 23, false);
                EndAddHtmlAttributeValues(__tagHelperExecutionContext);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral(" ");
#nullable restore
#line 38 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
                        }

#line default
#line hidden
#nullable disable
                WriteLiteral("                    </select>\n                </div>\n                <div class=\"lg:col-span-3\"><label class=\"label\">Description</label><textarea name=\"Item.Description\" class=\"input\" rows=\"2\" maxlength=\"256\">");
#nullable restore
#line 41 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
                                                                                                                                                              Write(Model.Item.Description);

#line default
#line hidden
#nullable disable
                WriteLiteral("</textarea></div>\n                <div><label class=\"label\">Rarity</label><select name=\"Item.Rarity\" class=\"input\">");
#nullable restore
#line 42 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
                                                                                                                                   foreach (var r in Enum.GetValues<ItemRarity>()) { 

#line default
#line hidden
#nullable disable
                WriteLiteral(" ");
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "1fcf0e20448481ec835a0f9e19d18d2ee290ddaaa3d3867594eaf8bdf8e4036714032", async() => {
                    Write(r);
                }
                );
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                BeginWriteTagHelperAttribute();
                WriteLiteral(r);
                __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
                __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "selected", 1, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                AddHtmlAttributeValue("", 2700, Model.Item.Rarity == r, 2700, 25, false);
                EndAddHtmlAttributeValues(__tagHelperExecutionContext);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral(" ");
#nullable restore
#line 42 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
                                                                                                                                                                           } 

#line default
#line hidden
#nullable disable
                WriteLiteral("</select></div>\n                <div id=\"equipSlotSection\">\n                    <label class=\"label\">Equipment Slot</label>\n                    <select name=\"Item.EquipSlot\" class=\"input\">\n                        ");
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "1fcf0e20448481ec835a0f9e19d18d2ee290ddaaa3d3867594eaf8bdf8e4036716933", async() => {
                    WriteLiteral("Not Equippable");
                }
                );
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_0.Value;
                __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
                BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "selected", 1, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                AddHtmlAttributeValue("", 2980, !Model.Item.EquipSlot.HasValue, 2980, 31, false);
                EndAddHtmlAttributeValues(__tagHelperExecutionContext);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral("\n");
#nullable restore
#line 48 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
                          foreach (var s in Enum.GetValues<DungeonEquipmentSlot>())
                        {

#line default
#line hidden
#nullable disable
                WriteLiteral(" ");
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "1fcf0e20448481ec835a0f9e19d18d2ee290ddaaa3d3867594eaf8bdf8e4036719006", async() => {
                    Write(s);
                }
                );
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                BeginWriteTagHelperAttribute();
                WriteLiteral(s);
                __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
                __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "selected", 1, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                AddHtmlAttributeValue("", 3151, Model.Item.EquipSlot == s, 3151, 28, false);
                EndAddHtmlAttributeValues(__tagHelperExecutionContext);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral(" ");
#nullable restore
#line 50 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
                        }

#line default
#line hidden
#nullable disable
                WriteLiteral("                    </select>\n                </div>\n                <div><label class=\"label\">Required Level</label><input type=\"number\" name=\"Item.RequiredLevel\"");
                BeginWriteAttribute("value", " value=\"", 3358, "\"", 3391, 1);
#nullable restore
#line 53 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 3366, Model.Item.RequiredLevel, 3366, 25, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" class=\"input\" min=\"1\" /></div>\n                <div class=\"flex items-center gap-4\"><label class=\"flex items-center gap-2 cursor-pointer\"><input type=\"checkbox\" name=\"Item.IsEnabled\" value=\"true\"");
                BeginWriteAttribute("checked", " checked=\"", 3588, "\"", 3619, 1);
#nullable restore
#line 54 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 3598, Model.Item.IsEnabled, 3598, 21, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" class=""w-4 h-4 rounded border-gray-600 bg-gray-800 text-indigo-600"" /><span class=""text-gray-300"">Enabled</span></label></div>
            </div>
        </div>

        <!-- Visuals & Stacking -->
        <div class=""card"">
            <div class=""p-4 border-b border-gray-700""><h2 class=""text-lg font-semibold text-white"">Visual & Stacking</h2></div>
            <div class=""p-6 grid grid-cols-1 md:grid-cols-4 gap-6"">
                <div class=""md:col-span-2""><label class=""label"">Sprite Path (CDN)</label><input type=""text"" id=""spritePath"" name=""Item.SpritePath""");
                BeginWriteAttribute("value", " value=\"", 4188, "\"", 4218, 1);
#nullable restore
#line 59 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 4196, Model.Item.SpritePath, 4196, 22, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" class=""input"" placeholder=""textures/items/sword.png"" oninput=""updatePreview()"" /></div>
                <div><label class=""label"">Tint Color</label><div class=""flex gap-2""><input type=""color""");
                BeginWriteAttribute("value", " value=\"", 4411, "\"", 4455, 1);
#nullable restore
#line 60 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 4419, Model.Item.TintColor ?? "#ffffff", 4419, 36, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" class=\"w-10 h-10 rounded border border-gray-700 bg-gray-800 cursor-pointer\" oninput=\"document.getElementById(\'tintColor\').value=this.value\" /><input type=\"text\" id=\"tintColor\" name=\"Item.TintColor\"");
                BeginWriteAttribute("value", " value=\"", 4654, "\"", 4698, 1);
#nullable restore
#line 60 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 4662, Model.Item.TintColor ?? "#ffffff", 4662, 36, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" class=\"input flex-1\" /></div></div>\n                <div><label class=\"label\">Preview</label><div class=\"w-16 h-16 bg-gray-900 rounded-lg border border-gray-700 flex items-center justify-center\"><img id=\"spritePreview\"");
                BeginWriteAttribute("src", " src=\"", 4918, "\"", 4924, 0);
                EndWriteAttribute();
                WriteLiteral(" class=\"max-w-full max-h-full object-contain hidden\" /><span id=\"spritePlaceholder\" class=\"text-gray-600 text-xs\">No image</span></div></div>\n                <div class=\"flex items-center\"><label class=\"flex items-center gap-2 cursor-pointer\"><input type=\"checkbox\" id=\"stackableCheck\" name=\"Item.Stackable\" value=\"true\"");
                BeginWriteAttribute("checked", " checked=\"", 5245, "\"", 5276, 1);
#nullable restore
#line 61 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 5255, Model.Item.Stackable, 5255, 21, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" class=""w-4 h-4 rounded border-gray-600 bg-gray-800 text-indigo-600"" onchange=""toggleMaxStack()"" /><span class=""text-gray-300"">Stackable</span></label></div>
                <div><label class=""label"">Max Stack</label><input type=""number"" id=""maxStackInput"" name=""Item.MaxStack""");
                BeginWriteAttribute("value", " value=\"", 5554, "\"", 5582, 1);
#nullable restore
#line 62 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 5562, Model.Item.MaxStack, 5562, 20, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" class=\"input\" min=\"1\"");
                BeginWriteAttribute("disabled", " disabled=\"", 5605, "\"", 5640, 1);
#nullable restore
#line 62 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 5616, !Model.Item.Stackable, 5616, 24, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" /></div>\n            </div>\n        </div>\n\n        <!-- Requirements (Equipment) -->\n        <div id=\"requirementsSection\" class=\"card\"");
                BeginWriteAttribute("style", " style=\"", 5778, "\"", 5828, 2);
                WriteAttributeValue("", 5786, "display:", 5786, 8, true);
#nullable restore
#line 66 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue(" ", 5794, isEquipment ? "block" : "none", 5795, 33, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@">
            <div class=""p-4 border-b border-gray-700""><h2 class=""text-lg font-semibold text-white"">Stat Requirements</h2></div>
            <div class=""p-6 grid grid-cols-2 md:grid-cols-4 gap-4"">
                <div><label class=""label"">Strength</label><input type=""number"" name=""Item.RequiredStrength""");
                BeginWriteAttribute("value", " value=\"", 6134, "\"", 6170, 1);
#nullable restore
#line 69 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 6142, Model.Item.RequiredStrength, 6142, 28, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" class=\"input\" min=\"0\" /></div>\n                <div><label class=\"label\">Intelligence</label><input type=\"number\" name=\"Item.RequiredIntelligence\"");
                BeginWriteAttribute("value", " value=\"", 6318, "\"", 6358, 1);
#nullable restore
#line 70 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 6326, Model.Item.RequiredIntelligence, 6326, 32, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" class=\"input\" min=\"0\" /></div>\n                <div><label class=\"label\">Wisdom</label><input type=\"number\" name=\"Item.RequiredWisdom\"");
                BeginWriteAttribute("value", " value=\"", 6494, "\"", 6528, 1);
#nullable restore
#line 71 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 6502, Model.Item.RequiredWisdom, 6502, 26, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" class=\"input\" min=\"0\" /></div>\n                <div><label class=\"label\">Dexterity</label><input type=\"number\" name=\"Item.RequiredDexterity\"");
                BeginWriteAttribute("value", " value=\"", 6670, "\"", 6707, 1);
#nullable restore
#line 72 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 6678, Model.Item.RequiredDexterity, 6678, 29, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" class=\"input\" min=\"0\" /></div>\n            </div>\n        </div>\n\n        <!-- Stat Bonuses (Equipment) -->\n        <div id=\"statBonusesSection\" class=\"card\"");
                BeginWriteAttribute("style", " style=\"", 6866, "\"", 6916, 2);
                WriteAttributeValue("", 6874, "display:", 6874, 8, true);
#nullable restore
#line 76 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue(" ", 6882, isEquipment ? "block" : "none", 6883, 33, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@">
            <div class=""p-4 border-b border-gray-700""><h2 class=""text-lg font-semibold text-white"">Stat Bonuses (When Equipped)</h2></div>
            <div class=""p-6 grid grid-cols-2 md:grid-cols-4 lg:grid-cols-7 gap-4"">
                <div><label class=""label"">+ STR</label><input type=""number"" name=""Item.BonusStrength""");
                BeginWriteAttribute("value", " value=\"", 7242, "\"", 7275, 1);
#nullable restore
#line 79 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 7250, Model.Item.BonusStrength, 7250, 25, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" class=\"input\" /></div>\n                <div><label class=\"label\">+ INT</label><input type=\"number\" name=\"Item.BonusIntelligence\"");
                BeginWriteAttribute("value", " value=\"", 7405, "\"", 7442, 1);
#nullable restore
#line 80 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 7413, Model.Item.BonusIntelligence, 7413, 29, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" class=\"input\" /></div>\n                <div><label class=\"label\">+ WIS</label><input type=\"number\" name=\"Item.BonusWisdom\"");
                BeginWriteAttribute("value", " value=\"", 7566, "\"", 7597, 1);
#nullable restore
#line 81 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 7574, Model.Item.BonusWisdom, 7574, 23, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" class=\"input\" /></div>\n                <div><label class=\"label\">+ END</label><input type=\"number\" name=\"Item.BonusEndurance\"");
                BeginWriteAttribute("value", " value=\"", 7724, "\"", 7758, 1);
#nullable restore
#line 82 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 7732, Model.Item.BonusEndurance, 7732, 26, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" class=\"input\" /></div>\n                <div><label class=\"label\">+ DEX</label><input type=\"number\" name=\"Item.BonusDexterity\"");
                BeginWriteAttribute("value", " value=\"", 7885, "\"", 7919, 1);
#nullable restore
#line 83 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 7893, Model.Item.BonusDexterity, 7893, 26, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" class=\"input\" /></div>\n                <div><label class=\"label\">+ Health</label><input type=\"number\" name=\"Item.BonusHealth\"");
                BeginWriteAttribute("value", " value=\"", 8046, "\"", 8077, 1);
#nullable restore
#line 84 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 8054, Model.Item.BonusHealth, 8054, 23, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" class=\"input\" /></div>\n                <div><label class=\"label\">+ Mana</label><input type=\"number\" name=\"Item.BonusMana\"");
                BeginWriteAttribute("value", " value=\"", 8200, "\"", 8229, 1);
#nullable restore
#line 85 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 8208, Model.Item.BonusMana, 8208, 21, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" class=\"input\" /></div>\n            </div>\n        </div>\n\n        <!-- Crafting Stat Ranges (Equipment) -->\n        <div id=\"craftingRangesSection\" class=\"card\"");
                BeginWriteAttribute("style", " style=\"", 8391, "\"", 8441, 2);
                WriteAttributeValue("", 8399, "display:", 8399, 8, true);
#nullable restore
#line 89 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue(" ", 8407, isEquipment ? "block" : "none", 8408, 33, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@">
            <div class=""p-4 border-b border-gray-700"">
                <h2 class=""text-lg font-semibold text-white"">Crafting Stat Ranges</h2>
                <p class=""text-sm text-gray-400 mt-1"">Min/Max values when crafted. Higher crafting skill = better rolls. (2x recipe level = 50% max roll chance per stat)</p>
            </div>
            <div class=""p-6 space-y-4"">
                <!-- Stat Bonuses Ranges -->
                <div class=""grid grid-cols-2 md:grid-cols-4 lg:grid-cols-7 gap-4"">
                    <div>
                        <label class=""label"">STR Range</label>
                        <div class=""flex gap-1"">
                            <input type=""number"" name=""Item.MinBonusStrength""");
                BeginWriteAttribute("value", " value=\"", 9162, "\"", 9198, 1);
#nullable restore
#line 100 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 9170, Model.Item.MinBonusStrength, 9170, 28, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" class=""input text-sm"" placeholder=""Min"" title=""Min STR"" />
                            <input type=""number"" name=""Item.MaxBonusStrength""");
                BeginWriteAttribute("value", " value=\"", 9336, "\"", 9372, 1);
#nullable restore
#line 101 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 9344, Model.Item.MaxBonusStrength, 9344, 28, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" class=""input text-sm"" placeholder=""Max"" title=""Max STR"" />
                        </div>
                    </div>
                    <div>
                        <label class=""label"">INT Range</label>
                        <div class=""flex gap-1"">
                            <input type=""number"" name=""Item.MinBonusIntelligence""");
                BeginWriteAttribute("value", " value=\"", 9710, "\"", 9750, 1);
#nullable restore
#line 107 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 9718, Model.Item.MinBonusIntelligence, 9718, 32, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" class=""input text-sm"" placeholder=""Min"" />
                            <input type=""number"" name=""Item.MaxBonusIntelligence""");
                BeginWriteAttribute("value", " value=\"", 9876, "\"", 9916, 1);
#nullable restore
#line 108 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 9884, Model.Item.MaxBonusIntelligence, 9884, 32, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" class=""input text-sm"" placeholder=""Max"" />
                        </div>
                    </div>
                    <div>
                        <label class=""label"">WIS Range</label>
                        <div class=""flex gap-1"">
                            <input type=""number"" name=""Item.MinBonusWisdom""");
                BeginWriteAttribute("value", " value=\"", 10232, "\"", 10266, 1);
#nullable restore
#line 114 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 10240, Model.Item.MinBonusWisdom, 10240, 26, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" class=""input text-sm"" placeholder=""Min"" />
                            <input type=""number"" name=""Item.MaxBonusWisdom""");
                BeginWriteAttribute("value", " value=\"", 10386, "\"", 10420, 1);
#nullable restore
#line 115 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 10394, Model.Item.MaxBonusWisdom, 10394, 26, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" class=""input text-sm"" placeholder=""Max"" />
                        </div>
                    </div>
                    <div>
                        <label class=""label"">END Range</label>
                        <div class=""flex gap-1"">
                            <input type=""number"" name=""Item.MinBonusEndurance""");
                BeginWriteAttribute("value", " value=\"", 10739, "\"", 10776, 1);
#nullable restore
#line 121 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 10747, Model.Item.MinBonusEndurance, 10747, 29, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" class=""input text-sm"" placeholder=""Min"" />
                            <input type=""number"" name=""Item.MaxBonusEndurance""");
                BeginWriteAttribute("value", " value=\"", 10899, "\"", 10936, 1);
#nullable restore
#line 122 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 10907, Model.Item.MaxBonusEndurance, 10907, 29, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" class=""input text-sm"" placeholder=""Max"" />
                        </div>
                    </div>
                    <div>
                        <label class=""label"">DEX Range</label>
                        <div class=""flex gap-1"">
                            <input type=""number"" name=""Item.MinBonusDexterity""");
                BeginWriteAttribute("value", " value=\"", 11255, "\"", 11292, 1);
#nullable restore
#line 128 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 11263, Model.Item.MinBonusDexterity, 11263, 29, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" class=""input text-sm"" placeholder=""Min"" />
                            <input type=""number"" name=""Item.MaxBonusDexterity""");
                BeginWriteAttribute("value", " value=\"", 11415, "\"", 11452, 1);
#nullable restore
#line 129 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 11423, Model.Item.MaxBonusDexterity, 11423, 29, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" class=""input text-sm"" placeholder=""Max"" />
                        </div>
                    </div>
                    <div>
                        <label class=""label"">Health Range</label>
                        <div class=""flex gap-1"">
                            <input type=""number"" name=""Item.MinBonusHealth""");
                BeginWriteAttribute("value", " value=\"", 11771, "\"", 11805, 1);
#nullable restore
#line 135 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 11779, Model.Item.MinBonusHealth, 11779, 26, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" class=""input text-sm"" placeholder=""Min"" />
                            <input type=""number"" name=""Item.MaxBonusHealth""");
                BeginWriteAttribute("value", " value=\"", 11925, "\"", 11959, 1);
#nullable restore
#line 136 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 11933, Model.Item.MaxBonusHealth, 11933, 26, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" class=""input text-sm"" placeholder=""Max"" />
                        </div>
                    </div>
                    <div>
                        <label class=""label"">Mana Range</label>
                        <div class=""flex gap-1"">
                            <input type=""number"" name=""Item.MinBonusMana""");
                BeginWriteAttribute("value", " value=\"", 12274, "\"", 12306, 1);
#nullable restore
#line 142 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 12282, Model.Item.MinBonusMana, 12282, 24, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" class=""input text-sm"" placeholder=""Min"" />
                            <input type=""number"" name=""Item.MaxBonusMana""");
                BeginWriteAttribute("value", " value=\"", 12424, "\"", 12456, 1);
#nullable restore
#line 143 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 12432, Model.Item.MaxBonusMana, 12432, 24, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" class=""input text-sm"" placeholder=""Max"" />
                        </div>
                    </div>
                </div>
                
                <!-- Weapon/Armor Ranges -->
                <div class=""pt-4 border-t border-gray-700"">
                    <div class=""grid grid-cols-2 md:grid-cols-4 gap-4"">
                        <div id=""minDamageRangeSection""");
                BeginWriteAttribute("style", " style=\"", 12831, "\"", 12878, 2);
                WriteAttributeValue("", 12839, "display:", 12839, 8, true);
#nullable restore
#line 149 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue(" ", 12847, isWeapon ? "block" : "none", 12848, 30, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@">
                            <label class=""label"">Min Damage Range</label>
                            <div class=""flex gap-1"">
                                <input type=""number"" name=""Item.MinMinDamage""");
                BeginWriteAttribute("value", " value=\"", 13085, "\"", 13117, 1);
#nullable restore
#line 151 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 13093, Model.Item.MinMinDamage, 13093, 24, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" class=""input text-sm"" placeholder=""Min"" title=""Lowest possible min damage"" />
                                <input type=""number"" name=""Item.MaxMinDamage""");
                BeginWriteAttribute("value", " value=\"", 13274, "\"", 13306, 1);
#nullable restore
#line 152 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 13282, Model.Item.MaxMinDamage, 13282, 24, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" class=""input text-sm"" placeholder=""Max"" title=""Highest possible min damage"" />
                            </div>
                        </div>
                        <div id=""maxDamageRangeSection""");
                BeginWriteAttribute("style", " style=\"", 13508, "\"", 13555, 2);
                WriteAttributeValue("", 13516, "display:", 13516, 8, true);
#nullable restore
#line 155 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue(" ", 13524, isWeapon ? "block" : "none", 13525, 30, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@">
                            <label class=""label"">Max Damage Range</label>
                            <div class=""flex gap-1"">
                                <input type=""number"" name=""Item.MinMaxDamage""");
                BeginWriteAttribute("value", " value=\"", 13762, "\"", 13794, 1);
#nullable restore
#line 157 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 13770, Model.Item.MinMaxDamage, 13770, 24, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" class=""input text-sm"" placeholder=""Min"" title=""Lowest possible max damage"" />
                                <input type=""number"" name=""Item.MaxMaxDamage""");
                BeginWriteAttribute("value", " value=\"", 13951, "\"", 13983, 1);
#nullable restore
#line 158 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 13959, Model.Item.MaxMaxDamage, 13959, 24, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" class=""input text-sm"" placeholder=""Max"" title=""Highest possible max damage"" />
                            </div>
                        </div>
                        <div>
                            <label class=""label"">Armor Range</label>
                            <div class=""flex gap-1"">
                                <input type=""number"" name=""Item.MinArmor""");
                BeginWriteAttribute("value", " value=\"", 14355, "\"", 14383, 1);
#nullable restore
#line 163 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 14363, Model.Item.MinArmor, 14363, 20, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" class=""input text-sm"" placeholder=""Min"" />
                                <input type=""number"" name=""Item.MaxArmor""");
                BeginWriteAttribute("value", " value=\"", 14501, "\"", 14529, 1);
#nullable restore
#line 164 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 14509, Model.Item.MaxArmor, 14509, 20, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" class=""input text-sm"" placeholder=""Max"" />
                            </div>
                        </div>
                    </div>
                </div>
                
                <p class=""text-xs text-gray-500 pt-2"">
                    <strong>Tip:</strong> Leave min/max at 0 if the stat shouldn't roll. For fixed values, set min = max.
                    Base values above are used for drops/vendor items. Ranges are only used when crafting with ""Has Stat Rolls"" enabled on recipe.
                </p>
            </div>
        </div>

        <!-- Combat Stats (Equipment) -->
        <div id=""combatStatsSection"" class=""card""");
                BeginWriteAttribute("style", " style=\"", 15178, "\"", 15228, 2);
                WriteAttributeValue("", 15186, "display:", 15186, 8, true);
#nullable restore
#line 177 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue(" ", 15194, isEquipment ? "block" : "none", 15195, 33, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@">
            <div class=""p-4 border-b border-gray-700""><h2 class=""text-lg font-semibold text-white"">Combat Stats</h2></div>
            <div class=""p-6 grid grid-cols-2 md:grid-cols-5 gap-4"">
                <div id=""minDamageSection""");
                BeginWriteAttribute("style", " style=\"", 15464, "\"", 15511, 2);
                WriteAttributeValue("", 15472, "display:", 15472, 8, true);
#nullable restore
#line 180 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue(" ", 15480, isWeapon ? "block" : "none", 15481, 30, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral("><label class=\"label\">Min Damage</label><input type=\"number\" name=\"Item.MinDamage\"");
                BeginWriteAttribute("value", " value=\"", 15594, "\"", 15623, 1);
#nullable restore
#line 180 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 15602, Model.Item.MinDamage, 15602, 21, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" class=\"input\" min=\"0\" /></div>\n                <div id=\"maxDamageSection\"");
                BeginWriteAttribute("style", " style=\"", 15698, "\"", 15745, 2);
                WriteAttributeValue("", 15706, "display:", 15706, 8, true);
#nullable restore
#line 181 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue(" ", 15714, isWeapon ? "block" : "none", 15715, 30, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral("><label class=\"label\">Max Damage</label><input type=\"number\" name=\"Item.MaxDamage\"");
                BeginWriteAttribute("value", " value=\"", 15828, "\"", 15857, 1);
#nullable restore
#line 181 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 15836, Model.Item.MaxDamage, 15836, 21, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" class=\"input\" min=\"0\" /></div>\n                <div id=\"attackRangeSection\"");
                BeginWriteAttribute("style", " style=\"", 15934, "\"", 15981, 2);
                WriteAttributeValue("", 15942, "display:", 15942, 8, true);
#nullable restore
#line 182 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue(" ", 15950, isWeapon ? "block" : "none", 15951, 30, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral("><label class=\"label\">Attack Range</label><input type=\"number\" name=\"Item.AttackRange\"");
                BeginWriteAttribute("value", " value=\"", 16068, "\"", 16099, 1);
#nullable restore
#line 182 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 16076, Model.Item.AttackRange, 16076, 23, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" class=\"input\" min=\"0\" step=\"0.1\" /></div>\n                <div id=\"damageTypeSection\"");
                BeginWriteAttribute("style", " style=\"", 16186, "\"", 16233, 2);
                WriteAttributeValue("", 16194, "display:", 16194, 8, true);
#nullable restore
#line 183 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue(" ", 16202, isWeapon ? "block" : "none", 16203, 30, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@">
                    <label class=""label"">Damage Type</label>
                    <select name=""Item.DamageTypeKey"" class=""input"">
");
#nullable restore
#line 185 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
                         foreach (var rt in Model.ResistanceTypes)
                        {

#line default
#line hidden
#nullable disable
                WriteLiteral(" ");
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "1fcf0e20448481ec835a0f9e19d18d2ee290ddaaa3d3867594eaf8bdf8e4036758016", async() => {
                    Write(rt.DisplayName);
                }
                );
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                BeginWriteTagHelperAttribute();
                WriteLiteral(rt.Key);
                __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
                __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "selected", 1, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                AddHtmlAttributeValue("", 16469, Model.Item.DamageTypeKey == rt.Key, 16469, 37, false);
                EndAddHtmlAttributeValues(__tagHelperExecutionContext);
                BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "style", 2, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                AddHtmlAttributeValue("", 16515, "color:", 16515, 6, true);
                AddHtmlAttributeValue(" ", 16521, rt.Color, 16522, 9, false);
                EndAddHtmlAttributeValues(__tagHelperExecutionContext);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral(" ");
#nullable restore
#line 187 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
                        }

#line default
#line hidden
#nullable disable
                WriteLiteral("                    </select>\n                </div>\n                <div><label class=\"label\">Armor</label><input type=\"number\" name=\"Item.Armor\"");
                BeginWriteAttribute("value", " value=\"", 16706, "\"", 16731, 1);
#nullable restore
#line 190 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 16714, Model.Item.Armor, 16714, 17, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" class=\"input\" min=\"0\" /></div>\n            </div>\n        </div>\n\n        <!-- Resistances (Equipment) -->\n        <div id=\"resistancesSection\" class=\"card\"");
                BeginWriteAttribute("style", " style=\"", 16889, "\"", 16939, 2);
                WriteAttributeValue("", 16897, "display:", 16897, 8, true);
#nullable restore
#line 195 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue(" ", 16905, isEquipment ? "block" : "none", 16906, 33, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@">
            <div class=""p-4 border-b border-gray-700"">
                <h2 class=""text-lg font-semibold text-white"">Resistance Bonuses (When Equipped)</h2>
                <p class=""text-sm text-gray-400 mt-1"">Permanent resistances granted while this item is equipped</p>
            </div>
            <div class=""p-6"">
                <div id=""resistancesList"" class=""space-y-2 mb-4"">
");
#nullable restore
#line 202 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
                     foreach (var resist in Model.ItemResistances)
                    {
                        var bgColor = resist.Value < 0 ? "bg-red-900/30 border-red-700" : resist.Value > 0 ? "bg-green-900/30 border-green-700" : "bg-gray-800 border-gray-700";

#line default
#line hidden
#nullable disable
                WriteLiteral("                        <div");
                BeginWriteAttribute("class", " class=\"", 17623, "\"", 17700, 8);
                WriteAttributeValue("", 17631, bgColor, 17631, 8, false);
                WriteAttributeValue(" ", 17639, "border", 17640, 7, true);
                WriteAttributeValue(" ", 17646, "rounded-lg", 17647, 11, true);
                WriteAttributeValue(" ", 17657, "p-3", 17658, 4, true);
                WriteAttributeValue(" ", 17661, "flex", 17662, 5, true);
                WriteAttributeValue(" ", 17666, "items-center", 17667, 13, true);
                WriteAttributeValue(" ", 17679, "gap-4", 17680, 6, true);
                WriteAttributeValue(" ", 17685, "resistance-row", 17686, 15, true);
                EndWriteAttribute();
                WriteLiteral(">\n                            <select name=\"resist_name[]\" class=\"input w-40\">");
#nullable restore
#line 205 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
                                                                        foreach (var rt in Model.ResistanceTypes)
                                                                        {

#line default
#line hidden
#nullable disable
                WriteLiteral(" ");
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "1fcf0e20448481ec835a0f9e19d18d2ee290ddaaa3d3867594eaf8bdf8e4036764845", async() => {
                    Write(rt.DisplayName);
                }
                );
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                BeginWriteTagHelperAttribute();
                WriteLiteral(rt.Key);
                __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
                __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "selected", 1, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                AddHtmlAttributeValue("", 17858, resist.Key == rt.Key, 17858, 23, false);
                EndAddHtmlAttributeValues(__tagHelperExecutionContext);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral(" ");
#nullable restore
#line 207 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
                                                                        }

#line default
#line hidden
#nullable disable
                WriteLiteral("</select>\n                            <div class=\"flex items-center gap-2 flex-1\">\n                                <input type=\"range\" name=\"resist_value[]\"");
                BeginWriteAttribute("value", " value=\"", 18065, "\"", 18086, 1);
#nullable restore
#line 209 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 18073, resist.Value, 18073, 13, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" min=\"-1\" max=\"1\" step=\"0.05\" class=\"flex-1\" oninput=\"this.nextElementSibling.value = Math.round(this.value * 100)\" />\n                                <div class=\"flex items-center gap-1\"><input type=\"number\"");
                BeginWriteAttribute("value", " value=\"", 18295, "\"", 18340, 1);
#nullable restore
#line 210 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 18303, (resist.Value * 100).ToString("0"), 18303, 37, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" min=\"-100\" max=\"100\" step=\"5\" class=\"input w-20 text-center text-sm\" oninput=\"this.parentElement.previousElementSibling.value = this.value / 100\" /><span class=\"text-gray-400\">%</span></div>\n                            </div>\n                            <button type=\"button\" onclick=\"this.closest(\'.resistance-row\').remove()\" class=\"p-2 text-red-400 hover:text-red-300\"><svg class=\"w-5 h-5\" fill=\"none\" stroke=\"currentColor\" viewBox=\"0 0 24 24\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M6 18L18 6M6 6l12 12\"/></svg></button>\n                        </div>\n");
#nullable restore
#line 213 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
                    }

#line default
#line hidden
#nullable disable
                WriteLiteral("                </div>\n                <div class=\"flex items-center gap-4 pt-4 border-t border-gray-700\">\n                    <select id=\"newResistType\" class=\"input w-40\">");
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "1fcf0e20448481ec835a0f9e19d18d2ee290ddaaa3d3867594eaf8bdf8e4036769875", async() => {
                    WriteLiteral("Select type...");
                }
                );
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_0.Value;
                __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
#nullable restore
#line 221 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
                           foreach (var rt in Model.ResistanceTypes)
                          {

#line default
#line hidden
#nullable disable
                WriteLiteral(" ");
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "1fcf0e20448481ec835a0f9e19d18d2ee290ddaaa3d3867594eaf8bdf8e4036771357", async() => {
                    Write(rt.DisplayName);
                }
                );
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                BeginWriteTagHelperAttribute();
                WriteLiteral(rt.Key);
                __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
                __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral(" ");
#nullable restore
#line 223 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
                          }

#line default
#line hidden
#nullable disable
                WriteLiteral(@"</select>
                    <input type=""number"" id=""newResistValue"" class=""input w-24"" value=""10"" min=""-100"" max=""100"" step=""5"" /><span class=""text-gray-400"">%</span>
                    <button type=""button"" onclick=""addResistance()"" class=""btn btn-secondary"">Add</button>
                    <a href=""/admin/resistances"" class=""text-sm text-indigo-400 hover:underline ml-auto"">Manage Types →</a>
                </div>
            </div>
        </div>

        <!-- Consumable Effects -->
        <div id=""consumableSection"" class=""card""");
                BeginWriteAttribute("style", " style=\"", 19804, "\"", 19855, 2);
                WriteAttributeValue("", 19812, "display:", 19812, 8, true);
#nullable restore
#line 229 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue(" ", 19820, isConsumable ? "block" : "none", 19821, 34, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@">
            <div class=""p-4 border-b border-gray-700""><h2 class=""text-lg font-semibold text-white"">Consumable Effects</h2></div>
            <div class=""p-6"">
                <div class=""grid grid-cols-2 md:grid-cols-5 gap-4 mb-6"">
                    <div><label class=""label"">Heal Amount</label><input type=""number"" name=""Item.HealAmount""");
                BeginWriteAttribute("value", " value=\"", 20198, "\"", 20228, 1);
#nullable restore
#line 232 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 20206, Model.Item.HealAmount, 20206, 22, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" class=\"input\" min=\"0\" /></div>\n                    <div><label class=\"label\">Mana Restore</label><input type=\"number\" name=\"Item.ManaRestore\"");
                BeginWriteAttribute("value", " value=\"", 20371, "\"", 20402, 1);
#nullable restore
#line 233 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 20379, Model.Item.ManaRestore, 20379, 23, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" class=\"input\" min=\"0\" /></div>\n                    <div><label class=\"label\">Stamina Restore</label><input type=\"number\" name=\"Item.StaminaRestore\"");
                BeginWriteAttribute("value", " value=\"", 20551, "\"", 20585, 1);
#nullable restore
#line 234 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 20559, Model.Item.StaminaRestore, 20559, 26, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" class=\"input\" min=\"0\" /></div>\n                    <div><label class=\"label\">Buff Duration (sec)</label><input type=\"number\" name=\"Item.BuffDuration\"");
                BeginWriteAttribute("value", " value=\"", 20736, "\"", 20768, 1);
#nullable restore
#line 235 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 20744, Model.Item.BuffDuration, 20744, 24, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" class=""input"" min=""0"" /><p class=""text-xs text-gray-500 mt-1"">0 = instant only</p></div>
                    <div class=""flex items-center pt-6""><label class=""flex items-center gap-2 cursor-pointer""><input type=""checkbox"" name=""Item.IsTeleportScroll"" value=""true""");
                BeginWriteAttribute("checked", " checked=\"", 21033, "\"", 21071, 1);
#nullable restore
#line 236 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 21043, Model.Item.IsTeleportScroll, 21043, 28, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" class=""w-4 h-4 rounded border-gray-600 bg-gray-800 text-indigo-600"" /><span class=""text-gray-300"">Teleport Scroll</span></label></div>
                </div>
                <div class=""pt-4 border-t border-gray-700"">
                    <h3 class=""text-md font-medium text-white mb-3"">Temporary Buff Resistances</h3>
                    <p class=""text-sm text-gray-400 mb-4"">Resistances applied for BuffDuration seconds when consumed</p>
                    <div id=""buffResistancesList"" class=""space-y-2 mb-4"">
");
#nullable restore
#line 240 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
                         foreach (var resist in Model.BuffResistances)
                        {
                            var bgColor = resist.Value < 0 ? "bg-red-900/30 border-red-700" : resist.Value > 0 ? "bg-green-900/30 border-green-700" : "bg-gray-800 border-gray-700";

#line default
#line hidden
#nullable disable
                WriteLiteral("                            <div");
                BeginWriteAttribute("class", " class=\"", 21896, "\"", 21978, 8);
                WriteAttributeValue("", 21904, bgColor, 21904, 8, false);
                WriteAttributeValue(" ", 21912, "border", 21913, 7, true);
                WriteAttributeValue(" ", 21919, "rounded-lg", 21920, 11, true);
                WriteAttributeValue(" ", 21930, "p-3", 21931, 4, true);
                WriteAttributeValue(" ", 21934, "flex", 21935, 5, true);
                WriteAttributeValue(" ", 21939, "items-center", 21940, 13, true);
                WriteAttributeValue(" ", 21952, "gap-4", 21953, 6, true);
                WriteAttributeValue(" ", 21958, "buff-resistance-row", 21959, 20, true);
                EndWriteAttribute();
                WriteLiteral(">\n                                <select name=\"buff_resist_name[]\" class=\"input w-40\">");
#nullable restore
#line 243 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
                                                                             foreach (var rt in Model.ResistanceTypes)
                                                                            {

#line default
#line hidden
#nullable disable
                WriteLiteral(" ");
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "1fcf0e20448481ec835a0f9e19d18d2ee290ddaaa3d3867594eaf8bdf8e4036780364", async() => {
                    Write(rt.DisplayName);
                }
                );
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                BeginWriteTagHelperAttribute();
                WriteLiteral(rt.Key);
                __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
                __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "selected", 1, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                AddHtmlAttributeValue("", 22145, resist.Key == rt.Key, 22145, 23, false);
                EndAddHtmlAttributeValues(__tagHelperExecutionContext);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral(" ");
#nullable restore
#line 245 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
                                                                            }

#line default
#line hidden
#nullable disable
                WriteLiteral("</select>\n                                <div class=\"flex items-center gap-2 flex-1\">\n                                    <input type=\"range\" name=\"buff_resist_value[]\"");
                BeginWriteAttribute("value", " value=\"", 22365, "\"", 22386, 1);
#nullable restore
#line 247 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 22373, resist.Value, 22373, 13, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" min=\"-1\" max=\"1\" step=\"0.05\" class=\"flex-1\" oninput=\"this.nextElementSibling.value = Math.round(this.value * 100)\" />\n                                    <div class=\"flex items-center gap-1\"><input type=\"number\"");
                BeginWriteAttribute("value", " value=\"", 22599, "\"", 22644, 1);
#nullable restore
#line 248 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
WriteAttributeValue("", 22607, (resist.Value * 100).ToString("0"), 22607, 37, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" min=\"-100\" max=\"100\" step=\"5\" class=\"input w-20 text-center text-sm\" oninput=\"this.parentElement.previousElementSibling.value = this.value / 100\" /><span class=\"text-gray-400\">%</span></div>\n                                </div>\n                                <button type=\"button\" onclick=\"this.closest(\'.buff-resistance-row\').remove()\" class=\"p-2 text-red-400 hover:text-red-300\"><svg class=\"w-5 h-5\" fill=\"none\" stroke=\"currentColor\" viewBox=\"0 0 24 24\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M6 18L18 6M6 6l12 12\"/></svg></button>\n                            </div>\n");
#nullable restore
#line 251 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
                        }

#line default
#line hidden
#nullable disable
                WriteLiteral("                    </div>\n                    <div class=\"flex items-center gap-4\">\n                        <select id=\"newBuffResistType\" class=\"input w-40\">");
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "1fcf0e20448481ec835a0f9e19d18d2ee290ddaaa3d3867594eaf8bdf8e4036785419", async() => {
                    WriteLiteral("Select type...");
                }
                );
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_0.Value;
                __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
#nullable restore
#line 258 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
                           foreach (var rt in Model.ResistanceTypes)
                          {

#line default
#line hidden
#nullable disable
                WriteLiteral(" ");
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "1fcf0e20448481ec835a0f9e19d18d2ee290ddaaa3d3867594eaf8bdf8e4036786901", async() => {
                    Write(rt.DisplayName);
                }
                );
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                BeginWriteTagHelperAttribute();
                WriteLiteral(rt.Key);
                __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
                __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral(" ");
#nullable restore
#line 260 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
                          }

#line default
#line hidden
#nullable disable
                WriteLiteral(@"</select>
                        <input type=""number"" id=""newBuffResistValue"" class=""input w-24"" value=""25"" min=""-100"" max=""100"" step=""5"" /><span class=""text-gray-400"">%</span>
                        <button type=""button"" onclick=""addBuffResistance()"" class=""btn btn-secondary"">Add Buff</button>
                    </div>
                </div>
            </div>
        </div>

        <!-- Actions -->
        <div class=""flex items-center gap-4"">
            <button type=""submit"" class=""btn btn-primary"">");
#nullable restore
#line 267 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
                                                      Write(Model.IsNew ? "Create Item" : "Save Changes");

#line default
#line hidden
#nullable disable
                WriteLiteral("</button>\n            <a href=\"/admin/items\" class=\"btn btn-secondary\">Cancel</a>\n");
#nullable restore
#line 268 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
             if (!Model.IsNew)
            {

#line default
#line hidden
#nullable disable
                WriteLiteral(" <div class=\"flex-1\"></div><button type=\"submit\" name=\"action\" value=\"duplicate\" class=\"btn btn-secondary\">Duplicate</button> ");
#nullable restore
#line 269 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
                                                                                                                                                                            }

#line default
#line hidden
#nullable disable
                WriteLiteral("        </div>\n    ");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_1.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_2);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_3);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n</div>\n\n");
            DefineSection("Scripts", async() => {
                WriteLiteral(@"
<script>
    const cdnBase = '");
#nullable restore
#line 297 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
                Write(Html.Raw(Model.CdnBaseUrl));

#line default
#line hidden
#nullable disable
                WriteLiteral("/downloads\';\n    const resistanceOptions = `");
#nullable restore
#line 298 "E:\GIT\SystemRevival\Services\Admin\Pages\Items\Edit.cshtml"
                          Write(Html.Raw(string.Join("", Model.ResistanceTypes.Select(rt => $"<option value=\"{rt.Key}\">{rt.DisplayName}</option>"))));

#line default
#line hidden
#nullable disable
                WriteLiteral(@"`;
    
    function updatePreview() {
        const path = document.getElementById('spritePath').value;
        const img = document.getElementById('spritePreview');
        const placeholder = document.getElementById('spritePlaceholder');
        if (path && path.trim()) { img.onload = () => { img.classList.remove('hidden'); placeholder.classList.add('hidden'); }; img.onerror = () => { img.classList.add('hidden'); placeholder.classList.remove('hidden'); }; img.src = cdnBase + '/' + path.trim(); }
        else { img.classList.add('hidden'); placeholder.classList.remove('hidden'); }
    }
    function toggleMaxStack() { const cb = document.getElementById('stackableCheck'); const input = document.getElementById('maxStackInput'); input.disabled = !cb.checked; if (!cb.checked) input.value = 1; }
    function updateSections() {
        const type = document.getElementById('itemType').value;
        const isEquipment = ['Weapon', 'Armor', 'Accessory'].includes(type);
        const isWeapon = type === 'Weapon';
        const isConsumable = type === 'Consumable';
        document.getElementById('requirementsSection').style.display = isEquipment ? 'block' : 'none';
        document.getElementById('statBonusesSection').style.display = isEquipment ? 'block' : 'none';
        document.getElementById('craftingRangesSection').style.display = isEquipment ? 'block' : 'none';
        document.getElementById('combatStatsSection').style.display = isEquipment ? 'block' : 'none';
        document.getElementById('resistancesSection').style.display = isEquipment ? 'block' : 'none';
        document.getElementById('minDamageSection').style.display = isWeapon ? 'block' : 'none';
        document.getElementById('maxDamageSection').style.display = isWeapon ? 'block' : 'none';
        document.getElementById('attackRangeSection').style.display = isWeapon ? 'block' : 'none';
        document.getElementById('damageTypeSection').style.display = isWeapon ? 'block' : 'none';
        document.getElementById('minDamageRangeSection').style.display = isWeapon ? 'block' : 'none';
        document.getElementById('maxDamageRangeSection').style.display = isWeapon ? 'block' : 'none';
        document.getElementById('consumableSection').style.display = isConsumable ? 'block' : 'none';
    }
    function addResistance() {
        const typeSelect = document.getElementById('newResistType'); const valueInput = document.getElementById('newResistValue');
        const key = typeSelect.value; if (!key) { alert('Select a resistance type'); return; }
        const percent = parseInt(valueInput.value) || 0; const value = percent / 100;
        const bgColor = value < 0 ? 'bg-red-900/30 border-red-700' : value > 0 ? 'bg-green-900/30 border-green-700' : 'bg-gray-800 border-gray-700';
        const html = `<div class=""${bgColor} border rounded-lg p-3 flex items-center gap-4 resistance-row""><select name=""resist_name[]"" class=""input w-40"">${resistanceOptions.replace('value=""'+key+'""', 'value=""'+key+'"" selected')}</select><div class=""flex items-center gap-2 flex-1""><input type=""range"" name=""resist_value[]"" value=""${value}"" min=""-1"" max=""1"" step=""0.05"" class=""flex-1"" oninput=""this.nextElementSibling.value = Math.round(this.value * 100)"" /><div class=""flex items-center gap-1""><input type=""number"" value=""${percent}"" min=""-100"" max=""100"" step=""5"" class=""input w-20 text-center text-sm"" oninput=""this.parentElement.previousElementSibling.value = this.value / 100"" /><span class=""text-gray-400"">%</span></div></div><button type=""button"" onclick=""this.closest('.resistance-row').remove()"" class=""p-2 text-red-400 hover:text-red-300""><svg class=""w-5 h-5"" fill=""none"" stroke=""currentColor"" viewBox=""0 0 24 24""><path stroke-linecap=""round"" stroke-linej");
                WriteLiteral(@"oin=""round"" stroke-width=""2"" d=""M6 18L18 6M6 6l12 12""/></svg></button></div>`;
        document.getElementById('resistancesList').insertAdjacentHTML('beforeend', html); typeSelect.value = ''; valueInput.value = '10';
    }
    function addBuffResistance() {
        const typeSelect = document.getElementById('newBuffResistType'); const valueInput = document.getElementById('newBuffResistValue');
        const key = typeSelect.value; if (!key) { alert('Select a resistance type'); return; }
        const percent = parseInt(valueInput.value) || 0; const value = percent / 100;
        const bgColor = value < 0 ? 'bg-red-900/30 border-red-700' : value > 0 ? 'bg-green-900/30 border-green-700' : 'bg-gray-800 border-gray-700';
        const html = `<div class=""${bgColor} border rounded-lg p-3 flex items-center gap-4 buff-resistance-row""><select name=""buff_resist_name[]"" class=""input w-40"">${resistanceOptions.replace('value=""'+key+'""', 'value=""'+key+'"" selected')}</select><div class");
                WriteLiteral(@"=""flex items-center gap-2 flex-1""><input type=""range"" name=""buff_resist_value[]"" value=""${value}"" min=""-1"" max=""1"" step=""0.05"" class=""flex-1"" oninput=""this.nextElementSibling.value = Math.round(this.value * 100)"" /><div class=""flex items-center gap-1""><input type=""number"" value=""${percent}"" min=""-100"" max=""100"" step=""5"" class=""input w-20 text-center text-sm"" oninput=""this.parentElement.previousElementSibling.value = this.value / 100"" /><span class=""text-gray-400"">%</span></div></div><button type=""button"" onclick=""this.closest('.buff-resistance-row').remove()"" class=""p-2 text-red-400 hover:text-red-300""><svg class=""w-5 h-5"" fill=""none"" stroke=""currentColor"" viewBox=""0 0 24 24""><path stroke-linecap=""round"" stroke-linejoin=""round"" stroke-width=""2"" d=""M6 18L18 6M6 6l12 12""/></svg></button></div>`;
        document.getElementById('buffResistancesList').insertAdjacentHTML('beforeend', html); typeSelect.value = ''; valueInput.value = '25';
    }
    document.addEventListener('DOMContentLoaded', function() { updatePreview(); toggleMaxStack(); updateSections(); });
</script>
");
            }
            );
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<EditModel> Html { get; private set; } = default!;
        #nullable disable
        #nullable restore
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<EditModel> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<EditModel>)PageContext?.ViewData;
        public EditModel Model => ViewData.Model;
    }
}
#pragma warning restore 1591
