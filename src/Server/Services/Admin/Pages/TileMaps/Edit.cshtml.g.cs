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
#line 2 "ElmetecDataServer/ElmetecDataServer/Server/Services/Admin/Pages/TileMaps/Edit.cshtml"
    using Microsoft.AspNetCore.Mvc.RazorPages;

#line default
#line hidden
#nullable disable
    internal sealed partial class Services_Admin_Pages_TileMaps_Edit : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #line hidden
        #pragma warning disable 1998
        private async global::System.Threading.Tasks.Task WriteScriptsSectionAsync(string imageUrl)
        {
            WriteLiteral("\n<script>\n    const tileDefinitions = ");
            Write(Html.Raw(System.Text.Json.JsonSerializer.Serialize(Model.TileDefinitions.ToDictionary(t => t.FrameIndex, t => new { t.Id, t.FrameIndex, t.Name, t.Type, t.Tags, t.IsWalkable, t.BlocksProjectiles, t.BlocksLineOfSight, t.RenderLayer, SocketN = (int)t.SocketN, SocketE = (int)t.SocketE, SocketS = (int)t.SocketS, SocketW = (int)t.SocketW, t.SocketNCustom, t.SocketECustom, t.SocketSCustom, t.SocketWCustom }))));
            WriteLiteral(";\n    const sheetWidth = ");
            Write(Model.Sheet.SheetWidth);
            WriteLiteral(";\n    const sheetHeight = ");
            Write(Model.Sheet.SheetHeight);
            WriteLiteral(";\n    const tileWidth = ");
            Write(Model.Sheet.TileWidth);
            WriteLiteral(";\n    const tileHeight = ");
            Write(Model.Sheet.TileHeight);
            WriteLiteral(";\n    const columns = ");
            Write(Model.Sheet.Columns);
            WriteLiteral(";\n    const imageUrl = '");
            Write(imageUrl);
            WriteLiteral(@"';
    
    function openTileEditor(frameIndex, existingId) {
        document.getElementById('editFrameIndex').value = frameIndex;
        document.getElementById('modalFrameIndex').textContent = '#' + frameIndex;
        
        const col = frameIndex % columns;
        const row = Math.floor(frameIndex / columns);
        
        // Set preview with proper scaling
        const preview = document.getElementById('modalTilePreview');
        const scale = 64 / Math.max(tileWidth, tileHeight);
        preview.style.width = '64px';
        preview.style.height = '64px';
        preview.style.backgroundImage = `url('${imageUrl}')`;
        preview.style.backgroundPosition = `-${col * tileWidth * scale}px -${row * tileHeight * scale}px`;
        preview.style.backgroundSize = `${sheetWidth * scale}px ${sheetHeight * scale}px`;
        
        // Load existing data
        const existing = tileDefinitions[frameIndex];
        if (existing) {
            document.getElementById('editName').value = existing.Name || '';
            document.getElementById('editType').value = existing.Type;
            document.getElementById('editTags').value = existing.Tags || '';
            document.getElementById('editRenderLayer').value = existing.RenderLayer;
            document.getElementById('editWalkable').checked = existing.IsWalkable;
            document.getElementById('editBlocksProj').checked = existing.BlocksProjectiles;
            document.getElementById('editBlocksLOS').checked = existing.BlocksLineOfSight;
            // Sockets
            document.getElementById('editSocketN').value = existing.SocketN;
            document.getElementById('editSocketE').value = existing.SocketE;
            document.getElementById('editSocketS').value = existing.SocketS;
            document.getElementById('editSocketW').value = existing.SocketW;
            document.getElementById('editSocketNCustom').value = existing.SocketNCustom || '';
            document.getElementById('editSocketECustom').value = existing.SocketECustom || '';
            document.getElementById('editSocketSCustom').value = existing.SocketSCustom || '';
            document.getElementById('editSocketWCustom').value = existing.SocketWCustom || '';
        } else {
            document.getElementById('editName').value = '';
            document.getElementById('editType').value = '0';
            document.getElementById('editTags').value = '';
            document.getElementById('editRenderLayer').value = '0';
            document.getElementById('editWalkable').checked = true;
            document.getElementById('editBlocksProj').checked = false;
            document.getElementById('editBlocksLOS').checked = false;
            // Default sockets for new tile
            document.getElementById('editSocketN').value = '1'; // Open
            document.getElementById('editSocketE').value = '1';
            document.getElementById('editSocketS').value = '1';
            document.getElementById('editSocketW').value = '1';
            document.getElementById('editSocketNCustom').value = '';
            document.getElementById('editSocketECustom').value = '';
            document.getElementById('editSocketSCustom').value = '';
            document.getElementById('editSocketWCustom').value = '';
        }
        
        // Update custom field visibility
        ['N', 'E', 'S', 'W'].forEach(updateSocketCustom);
        
        document.getElementById('tileEditorModal').classList.remove('hidden');
        document.getElementById('tileEditorModal').classList.add('flex');
    }
    
    function closeTileEditor() {
        document.getElementById('tileEditorModal').classList.add('hidden');
        document.getElementById('tileEditorModal').classList.remove('flex');
    }
    
    function updateSocketCustom(dir) {
        const select = document.getElementById('editSocket' + dir);
        const custom = document.getElementById('editSocket' + dir + 'Custom');
        custom.classList.toggle('hidden', select.value !== '2');
    }
    
    function setAllSockets(value) {
        ['N', 'E', 'S', 'W'].forEach(dir => {
            document.getElementById('editSocket' + dir).value = value;
            updateSocketCustom(dir);
        });
    }
    
    function onTypeChange() {
        const type = parseInt(document.getElementById('editType').value);
        // Auto-set sockets based on type
        if (type === 0 || type === 30) { // Floor, FloorDecor
            setAllSockets(1); // Open
            document.getElementById('editWalkable').checked = true;
        } else if (type === 1 || type === 31) { // Wall, WallDecor
            setAllSockets(0); // Closed
            document.getElementById('editWalkable').checked = false;
            document.getElementById('editBlocksProj').checked = true;
            document.getElementById('editBlocksLOS').checked = true;
        }
    }
    
    function showCdnBrowser() {
        document.getElementById('cdnBrowserModal').classList.remove('hidden');
        document.getElementById('cdnBrowserModal').classList.add('flex');
    }
    
    function closeCdnBrowser() {
        document.getElementById('cdnBrowserModal').classList.add('hidden');
        document.getElementById('cdnBrowserModal').classList.remove('flex');
    }
    
    function selectCdnImage(path) {
        document.getElementById('Sheet_CdnPath').value = path;
        closeCdnBrowser();
        // Submit form to refresh preview
        document.querySelector('form').submit();
    }
    
    function drawGridOverlay() {
        const img = document.getElementById('sheetPreview');
        const canvas = document.getElementById('gridOverlay');
        if (!img || !canvas || !img.naturalWidth) return;
        
        canvas.width = img.naturalWidth;
        canvas.height = img.naturalHeight;
        
        const ctx = canvas.getContext('2d');
        ctx.strokeStyle = 'rgba(255, 255, 255, 0.4)';
        ctx.lineWidth = 1;
        
        for (let x = tileWidth; x < canvas.width; x += tileWidth) {
            ctx.beginPath();
            ctx.moveTo(x, 0);
            ctx.lineTo(x, canvas.height);
            ctx.stroke();
        }
        
        for (let y = tileHeight; y < canvas.height; y += tileHeight) {
            ctx.beginPath();
            ctx.moveTo(0, y);
            ctx.lineTo(canvas.width, y);
            ctx.stroke();
        }
    }
    
    const previewImg = document.getElementById('sheetPreview');
    if (previewImg) {
        previewImg.onload = drawGridOverlay;
        if (previewImg.complete) drawGridOverlay();
    }
    
    document.addEventListener('keydown', e => {
        if (e.key === 'Escape') {
            closeTileEditor();
            closeCdnBrowser();
        }
    });
</script>
");
        }

        private async global::System.Threading.Tasks.Task WriteDeleteTileFormContentAsync(global::DataServer.Data.Entities.TileDefinition tile)
        {
            WriteLiteral("\n                                            <input type=\"hidden\" name=\"tileId\"");
            BeginWriteAttribute("value", " value=\"", 14423, "\"", 14439, 1);
            WriteAttributeValue("", 14431, tile.Id, 14431, 8, false);
            EndWriteAttribute();
            WriteLiteral(" />\n                                            <input type=\"hidden\" name=\"sheetId\"");
            BeginWriteAttribute("value", " value=\"", 14523, "\"", 14546, 1);
            WriteAttributeValue("", 14531, Model.Sheet.Id, 14531, 15, false);
            EndWriteAttribute();
            WriteLiteral(" />\n                                            <button type=\"submit\" class=\"text-red-400 hover:text-red-300\" onclick=\"return confirm('Delete?')\">×</button>\n                                        ");
        }

        private async global::System.Threading.Tasks.Task WriteTileTypeOptionAsync(global::DataServer.Data.Entities.TileType t)
        {
            Write(t);
        }
        #pragma warning restore 1998
    }
}
