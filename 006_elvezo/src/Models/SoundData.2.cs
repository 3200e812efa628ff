/*
 * Holds five settable text fields for a sound entry, with no logic.
 */
namespace elvezo.Models;

public class SoundData
{
    public string Description { get; set; }
    public string FileName { get; set; }
    public string Category { get; set; }
    public string SubCategory { get; set; }
    public string Folder { get; set; }
}
