#pragma warning disable 1591
[assembly: Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItem(typeof(Server.Services.Admin.Pages.Players.Services_Admin_Pages_Players__ItemTooltip), "mvc.1.0.view", "/Services/Admin/Pages/Players/_ItemTooltip.cshtml")]

namespace Server.Services.Admin.Pages.Players
{
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Services/Admin/Pages/Players/_ItemTooltip.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Services_Admin_Pages_Players__ItemTooltip : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<DataServer.Data.Entities.DungeonItemDefinition>
    {
        #line hidden
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<DataServer.Data.Entities.DungeonItemDefinition> Html { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// Only the outer card, header and ID line are always written. Each other block is written
        /// only when its field passes its check, so a plain item can render as just name, type and
        /// ID.
        /// </summary>
        public override async System.Threading.Tasks.Task ExecuteAsync()
        {
WriteLiteral("\n");
#nullable restore
#line (2,2)-(24,4) 1 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"

    // Text colour for the item name. Any rarity not listed, including any value added to
    // ItemRarity later, falls back to gray. A new rarity needs an arm here and in the border
    // switch below.
    var rarityColor = Model.Rarity switch
    {
        DataServer.Data.Enums.ItemRarity.Uncommon => "text-green-400",
        DataServer.Data.Enums.ItemRarity.Rare => "text-blue-400",
        DataServer.Data.Enums.ItemRarity.Epic => "text-purple-400",
        DataServer.Data.Enums.ItemRarity.Legendary => "text-orange-400",
        _ => "text-gray-300"
    };
    // Border colour that pairs with rarityColor. It has the same arms and the same gray fallback.
    var rarityBorder = Model.Rarity switch
    {
        DataServer.Data.Enums.ItemRarity.Uncommon => "border-green-600",
        DataServer.Data.Enums.ItemRarity.Rare => "border-blue-600",
        DataServer.Data.Enums.ItemRarity.Epic => "border-purple-600",
        DataServer.Data.Enums.ItemRarity.Legendary => "border-orange-600",
        _ => "border-gray-600"
    };

#line default
#line hidden
#nullable disable
WriteLiteral("\n<div");
// The class attribute is written part by part. Each part after the first carries its own leading
// space. For a Rare item the result is "bg-gray-900 border border-blue-600 rounded-lg p-3 w-64
// shadow-xl".
BeginWriteAttribute("class", " class=\"", 654, "\"", 720, 7);
WriteAttributeValue("", 662, "bg-gray-900", 662, 11, true);
WriteAttributeValue(" ", 673, "border", 674, 7, true);
#nullable restore
#line 26 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
// This part is flagged non-literal (false), so the runtime HTML-encodes the border class. The
// fixed parts around it are flagged literal and are written as they stand.
WriteAttributeValue(" ", 680, rarityBorder, 681, 9, false);

#line default
#line hidden
#nullable disable
WriteAttributeValue(" ", 690, "rounded-lg", 691, 11, true);
WriteAttributeValue(" ", 701, "p-3", 702, 4, true);
WriteAttributeValue(" ", 705, "w-64", 706, 5, true);
WriteAttributeValue(" ", 710, "shadow-xl", 711, 10, true);
EndWriteAttribute();
WriteLiteral(">\n    <!-- Header -->\n    <div class=\"mb-2\">\n        <p");
BeginWriteAttribute("class", " class=\"", 776, "\"", 810, 2);
WriteAttributeValue("", 784, "font-semibold", 784, 13, true);
#nullable restore
#line 31 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
WriteAttributeValue(" ", 797, rarityColor, 798, 12, false);

#line default
#line hidden
#nullable disable
EndWriteAttribute();
WriteLiteral(">");
#nullable restore
#line 31 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
      // Write HTML-encodes strings, so markup in an item name shows as text and is not parsed.
      Write(Model.Name);

#line default
#line hidden
#nullable disable
WriteLiteral("</p>\n        <p class=\"text-xs text-gray-500\">");
#nullable restore
#line 32 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
                                   // Enum values print by member name. A value with no named
                                   // member prints as its number.
                                   Write(Model.Type);

#line default
#line hidden
#nullable disable
WriteLiteral(" • ");
#nullable restore
#line 32 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
                                                Write(Model.Rarity);

#line default
#line hidden
#nullable disable
WriteLiteral("</p>\n    </div>\n    \n");
#nullable restore
#line 35 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
     // A null or empty description skips the paragraph. A description of only whitespace still
     // renders an empty italic line.
     if (!string.IsNullOrEmpty(Model.Description))
    {

#line default
#line hidden
#nullable disable
WriteLiteral("        <p class=\"text-xs text-gray-400 italic mb-2\">");
#nullable restore
#line 37 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
                                                Write(Model.Description);

#line default
#line hidden
#nullable disable
WriteLiteral("</p>\n");
#nullable restore
#line 38 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
    }

#line default
#line hidden
#nullable disable
WriteLiteral("    \n    <!-- Weapon Stats -->\n");
#nullable restore
#line 41 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
     // The block shows when either bound is positive, so a 0–5 weapon prints "0 - 5". The range
     // line sits inside this block, so an item with range but no damage never shows its range.
     if (Model.MinDamage > 0 || Model.MaxDamage > 0)
    {

#line default
#line hidden
#nullable disable
WriteLiteral("        <div class=\"text-sm mb-2\">\n            <span class=\"text-white\">");
#nullable restore
#line 43 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
                                Write(Model.MinDamage);

#line default
#line hidden
#nullable disable
WriteLiteral(" - ");
#nullable restore
#line 43 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
                                                   Write(Model.MaxDamage);

#line default
#line hidden
#nullable disable
WriteLiteral("</span>\n            <span class=\"text-gray-500\">");
#nullable restore
#line 44 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
                                   // The key is printed as it stands, followed by " Damage". With
                                   // a key such as "Fire" the line reads "Fire Damage".
                                   Write(Model.DamageTypeKey);

#line default
#line hidden
#nullable disable
WriteLiteral(" Damage</span>\n");
#nullable restore
#line 45 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
             if (Model.AttackRange > 0)
            {

#line default
#line hidden
#nullable disable
WriteLiteral("                <span class=\"text-gray-500 block text-xs\">Range: ");
#nullable restore
#line 47 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
                                                     Write(Model.AttackRange);

#line default
#line hidden
#nullable disable
WriteLiteral("</span>\n");
#nullable restore
#line 48 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
            }

#line default
#line hidden
#nullable disable
WriteLiteral("        </div>\n");
#nullable restore
#line 50 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
    }

#line default
#line hidden
#nullable disable
WriteLiteral("    \n    <!-- Armor Stats -->\n");
#nullable restore
#line 53 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
     // Zero or negative armour hides the whole armour block.
     if (Model.Armor > 0)
    {

#line default
#line hidden
#nullable disable
WriteLiteral("        <div class=\"text-sm mb-2 space-y-1\">\n            <p><span class=\"text-gray-500\">Armor:</span> <span class=\"text-white\">");
#nullable restore
#line 55 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
                                                                                      Write(Model.Armor);

#line default
#line hidden
#nullable disable
WriteLiteral("</span></p>\n        </div>\n");
#nullable restore
#line 57 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
    }

#line default
#line hidden
#nullable disable
WriteLiteral("    \n    <!-- Stat Bonuses -->\n");
#nullable restore
#line 60 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
     // Bonuses are listed in this fixed order, each with its own colour. Zero values are skipped.
     // Negative values are kept, so a penalty still shows.
     var bonuses = new List<(string Name, int Value, string Color)>();
    if (Model.BonusStrength != 0) bonuses.Add(("STR", Model.BonusStrength, "text-red-400"));
    if (Model.BonusIntelligence != 0) bonuses.Add(("INT", Model.BonusIntelligence, "text-blue-400"));
    if (Model.BonusWisdom != 0) bonuses.Add(("WIS", Model.BonusWisdom, "text-purple-400"));
    if (Model.BonusEndurance != 0) bonuses.Add(("END", Model.BonusEndurance, "text-green-400"));
    if (Model.BonusDexterity != 0) bonuses.Add(("DEX", Model.BonusDexterity, "text-yellow-400"));
    if (Model.BonusHealth != 0) bonuses.Add(("HP", Model.BonusHealth, "text-green-300"));
    if (Model.BonusMana != 0) bonuses.Add(("Mana", Model.BonusMana, "text-blue-300"));

#line default
#line hidden
#nullable disable
WriteLiteral("    \n");
#nullable restore
#line 67 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
     // With no non-zero bonus, the wrapper div is not written at all. This avoids an empty spaced
     // block.
     if (bonuses.Any())
    {

#line default
#line hidden
#nullable disable
WriteLiteral("        <div class=\"text-sm mb-2 space-y-0.5\">\n");
#nullable restore
#line 69 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
             foreach (var bonus in bonuses)
            {
                // Only positive values get a "+". A negative value already formats with "-", so 5
                // prints "+5 STR" and -3 prints "-3 STR".
                var sign = bonus.Value > 0 ? "+" : "";

#line default
#line hidden
#nullable disable
WriteLiteral("                <p");
BeginWriteAttribute("class", " class=\"", 2763, "\"", 2783, 1);
#nullable restore
#line 71 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
WriteAttributeValue("", 2771, bonus.Color, 2771, 12, false);

#line default
#line hidden
#nullable disable
EndWriteAttribute();
WriteLiteral(">");
#nullable restore
#line 71 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
                                      Write(sign);

#line default
#line hidden
#nullable disable
#nullable restore
#line 71 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
                                             Write(bonus.Value);

#line default
#line hidden
#nullable disable
WriteLiteral(" ");
#nullable restore
#line 71 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
                                                       Write(bonus.Name);

#line default
#line hidden
#nullable disable
WriteLiteral("</p>\n");
#nullable restore
#line 72 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
            }

#line default
#line hidden
#nullable disable
WriteLiteral("        </div>\n");
#nullable restore
#line 74 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
    }

#line default
#line hidden
#nullable disable
WriteLiteral("    \n    <!-- Consumable Effects -->\n");
#nullable restore
#line 77 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
     // This test must cover the same three fields as the inner checks below. If it did not, the
     // green wrapper could render with no lines in it.
     if (Model.HealAmount > 0 || Model.ManaRestore > 0 || Model.StaminaRestore > 0)
    {

#line default
#line hidden
#nullable disable
WriteLiteral("        <div class=\"text-sm mb-2 space-y-0.5 text-green-400\">\n");
#nullable restore
#line 79 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
             if (Model.HealAmount > 0)
            {

#line default
#line hidden
#nullable disable
WriteLiteral("                <p>Restores ");
#nullable restore
#line 81 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
                       Write(Model.HealAmount);

#line default
#line hidden
#nullable disable
WriteLiteral(" HP</p>\n");
#nullable restore
#line 82 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
            }

#line default
#line hidden
#nullable disable
#nullable restore
#line 83 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
             if (Model.ManaRestore > 0)
            {

#line default
#line hidden
#nullable disable
WriteLiteral("                <p>Restores ");
#nullable restore
#line 85 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
                       Write(Model.ManaRestore);

#line default
#line hidden
#nullable disable
WriteLiteral(" Mana</p>\n");
#nullable restore
#line 86 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
            }

#line default
#line hidden
#nullable disable
#nullable restore
#line 87 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
             if (Model.StaminaRestore > 0)
            {

#line default
#line hidden
#nullable disable
WriteLiteral("                <p>Restores ");
#nullable restore
#line 89 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
                       Write(Model.StaminaRestore);

#line default
#line hidden
#nullable disable
WriteLiteral(" Stamina</p>\n");
#nullable restore
#line 90 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
            }

#line default
#line hidden
#nullable disable
WriteLiteral("        </div>\n");
#nullable restore
#line 92 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
    }

#line default
#line hidden
#nullable disable
WriteLiteral("    \n    <!-- Requirements -->\n");
#nullable restore
#line 95 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
     // The level is listed only above 1. Stat requirements are listed only above 0. The list order
     // is level, STR, INT, WIS, DEX.
     var reqs = new List<string>();
    if (Model.RequiredLevel > 1) reqs.Add($"Level {Model.RequiredLevel}");
    if (Model.RequiredStrength > 0) reqs.Add($"{Model.RequiredStrength} STR");
    if (Model.RequiredIntelligence > 0) reqs.Add($"{Model.RequiredIntelligence} INT");
    if (Model.RequiredWisdom > 0) reqs.Add($"{Model.RequiredWisdom} WIS");
    if (Model.RequiredDexterity > 0) reqs.Add($"{Model.RequiredDexterity} DEX");

#line default
#line hidden
#nullable disable
WriteLiteral("    \n");
#nullable restore
#line 102 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
     // With no requirements, the red bordered footer is omitted entirely.
     if (reqs.Any())
    {

#line default
#line hidden
#nullable disable
WriteLiteral("        <div class=\"text-xs text-red-400 mt-2 pt-2 border-t border-gray-700\">\n            Requires: ");
#nullable restore
#line 104 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
                 // Entries are joined with ", ". For example, level 10 and 15 STR give "Requires:
                 // Level 10, 15 STR".
                 Write(string.Join(", ", reqs));

#line default
#line hidden
#nullable disable
WriteLiteral("\n        </div>\n");
#nullable restore
#line 106 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
    }

#line default
#line hidden
#nullable disable
WriteLiteral("    \n    <!-- Special -->\n");
#nullable restore
#line 109 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
     // This check and the spell check below are independent, so one item can show both lines.
     if (Model.IsTeleportScroll)
    {

#line default
#line hidden
#nullable disable
WriteLiteral("        <p class=\"text-xs text-cyan-400 mt-1\">Teleport Scroll</p>\n");
#nullable restore
#line 111 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
    }

#line default
#line hidden
#nullable disable
#nullable restore
#line 112 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
     // Only the presence of a spell id is checked. The id itself is not shown.
     if (Model.TeachesSpellId.HasValue)
    {

#line default
#line hidden
#nullable disable
WriteLiteral("        <p class=\"text-xs text-cyan-400 mt-1\">Teaches a spell</p>\n");
#nullable restore
#line 114 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
    }

#line default
#line hidden
#nullable disable
WriteLiteral("    \n    <!-- Stack Info -->\n");
#nullable restore
#line 117 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
     // MaxStack is shown only for stackable items, and it is printed as stored.
     if (Model.Stackable)
    {

#line default
#line hidden
#nullable disable
WriteLiteral("        <p class=\"text-xs text-gray-500 mt-2\">Stackable (max ");
#nullable restore
#line 119 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
                                          Write(Model.MaxStack);

#line default
#line hidden
#nullable disable
WriteLiteral(")</p>\n");
#nullable restore
#line 120 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
    }

#line default
#line hidden
#nullable disable
WriteLiteral("    \n    <!-- Equip Slot -->\n");
#nullable restore
#line 123 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
     // Without a slot value nothing is printed. With one, the slot prints through its ToString.
     if (Model.EquipSlot.HasValue)
    {

#line default
#line hidden
#nullable disable
WriteLiteral("        <p class=\"text-xs text-gray-500 mt-1\">Slot: ");
#nullable restore
#line 125 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
                                        Write(Model.EquipSlot);

#line default
#line hidden
#nullable disable
WriteLiteral("</p>\n");
#nullable restore
#line 126 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
    }

#line default
#line hidden
#nullable disable
WriteLiteral("    \n    <!-- Item ID -->\n    <p class=\"text-xs text-gray-600 mt-2\">ID: ");
#nullable restore
#line 129 "/Users/devuser/Documents/SystemReviveServer/SystemReviveServer/Services/Admin/Pages/Players/_ItemTooltip.cshtml"
                                     // The ID is written regardless of any other field, so every
                                     // tooltip ends with it.
                                     Write(Model.Id);

#line default
#line hidden
#nullable disable
WriteLiteral("</p>\n</div>\n");
        }
    }
}
#pragma warning restore 1591
