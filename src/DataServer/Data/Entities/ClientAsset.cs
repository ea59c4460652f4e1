using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataServer.Data.Entities
{
    [Table("client_assets")]
    public class ClientAsset
    {
        [Key]
        public int Id { get; set; }

        [MaxLength(16)]
        public string? MinClientVersion { get; set; }

        public ClientAssetType AssetType { get; set; } = ClientAssetType.Texture;

        [Required]
        [MaxLength(256)]
        public string FilePath { get; set; } = ""; // e.g. "client/textures/ATLAS_WORLD.png"
        
        [MaxLength(256)]
        public string? CdnPath { get; set; } // Relative path in CDN (e.g., "textures/tileset.png")

        /// <summary>
        /// ?? only falls back on null, so an empty CdnPath is returned as is rather than FilePath.
        /// </summary>
        [NotMapped]
        public string DownloadPath => CdnPath ?? FilePath; // Use CDN if available, otherwise local file path

        [Required]
        [MaxLength(32)]
        public string FileHash { get; set; } = ""; // Hash of the file

        public long FileSize { get; set; } = 0; // File size in bytes

        public int Version { get; set; } = 1; // Increment when file changes

        public bool IsRequired { get; set; } = false; // True = client cannot play without it

        /// <summary>
        /// Both timestamps are set from the clock when the object is built, not by the database,
        /// and nothing here refreshes UpdatedAt.
        /// </summary>
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public bool IsEnabled { get; set; } = true;
    }
}
