/*
 * Holds one thesaurus entry: an id, a root word and eight synonym slots that may be null. Its
 * selection flag starts as true.
 */
using ReactiveUI;
using System.Text.Json.Serialization;


namespace elvezo.Model
{
    public class Thesaurus
    {
        public int Id;
        public string? Root;
        public bool IsSelected = true;
        public string? syn1;
        public string? syn2;
        public string? syn3;
        public string? syn4;
        public string? syn5;
        public string? syn6;
        public string? syn7;
        public string? syn8;

    }
}
