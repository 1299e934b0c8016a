#nullable disable

using System.ComponentModel;
using System.Windows.Media;
using GI_Subtitles.Services.Characters;

namespace GI_Subtitles.Views;

/// <summary>A weapon with its (language-matched) name, passive, and icon.</summary>
public sealed class WeaponRow : ExpandableRow
{
    internal WeaponRow(OverviewWeapon w, string game)
    {
        RarityText = w.RarityText;
        RarityTier = CharacterOverviewViewModel.Tier(game, w.Rarity);
        // A single letter (an HSR Path rank) is treated as a rank, not a star count, so ShowStars
        // stays false for it.
        IsRank = RarityText.Length == 1 && char.IsLetter(RarityText[0]);
        IconPath = w.IconPath;
        // The English name wins when present, and the native name then becomes the gloss; with no
        // English name both are the same.
        Name = string.IsNullOrWhiteSpace(w.EnglishName) ? w.Name : w.EnglishName;
        Gloss = CharacterOverviewViewModel.GlossOf(new[] { Name }, new[] { w.Name }, "");
        Initial = CharacterOverviewViewModel.InitialOf(Name);
        PassiveName = string.IsNullOrWhiteSpace(w.EnglishPassiveName)
            ? w.PassiveName : w.EnglishPassiveName;
        PassiveGloss = CharacterOverviewViewModel.GlossOf(
            new[] { PassiveName }, new[] { w.PassiveName }, "");
        Passive = w.Passive;
    }

    public string Name { get; }

    /// <summary>Native-script name shown as a gloss next to the translation — small,
    /// and only when the translation exists alongside it. Empty otherwise.</summary>
    public string Gloss { get; }
    public string GlossSuffix => Gloss.Length > 0 ? " (" + Gloss + ")" : "";
    public string PassiveGloss { get; }
    public bool HasPassiveGloss => PassiveGloss.Length > 0;

    public string RarityText { get; }
    /// <summary>Rarity tier for colour coding.</summary>
    public string RarityTier { get; }
    /// <summary>HSR Path rank letters get no colour tier — the colouring reads as
    /// character rarity and a letter would steal that eye line.</summary>
    public bool IsRank { get; }
    /// <summary>
    /// Stars need both a non-empty rarity and a non-rank value; an empty RarityText hides them.
    /// </summary>
    public bool ShowStars => RarityText.Length > 0 && !IsRank;
    public string IconPath { get; }
    public string Initial { get; }
    public string PassiveName { get; }
    public string Passive { get; }

    /// <summary>
    /// A weapon with an empty passive cannot expand, which keeps the toggle from opening an empty
    /// panel.
    /// </summary>
    public bool CanExpand => Passive.Length > 0;
    public bool ShowPassive => IsExpanded && Passive.Length > 0;

    /// <summary>
    /// ShowPassive depends on IsExpanded, so the view must be told whenever expansion flips.
    /// </summary>
    protected override void OnExpandedChanged() => Changed(nameof(ShowPassive));
}

/// <summary>A character card for the left list: name + element-tinted
/// badge with the face icon.</summary>
public sealed class CharacterListItem : INotifyPropertyChanged
{
    private string _iconPath;

    public string Id { get; set; } = "";
    public string Display { get; set; } = "";
    public string Name { get; set; } = "";
    public string Gloss { get; set; } = "";
    public string Initial { get; set; } = "";
    public string Rarity { get; set; } = "";
    /// <summary>Normalised rarity tier ("5"/"4").</summary>
    public string RarityTier { get; set; } = "";
    /// <summary>Normalised English element name.</summary>
    internal string ElementKey { get; set; } = "";
    /// <summary>Searchable text for this tile.</summary>
    internal string SearchKey { get; set; } = "";
    public Brush ElementFill { get; set; }
    public Brush ElementInk { get; set; }
    public Brush ElementSoft { get; set; }
    public Brush ElementWash { get; set; }

    /// <summary>Remote face-icon URL for this character.</summary>
    internal string IconUrl { get; set; }

    /// <summary>
    /// Only IconPath raises change notification, because the face icon arrives after the card is
    /// already bound; other properties are set once before display.
    /// </summary>
    public string IconPath
    {
        get => _iconPath;
        set
        {
            // The equality check skips the event when the same path is set twice, so bound images
            // don't reload.
            if (_iconPath == value) return;
            _iconPath = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IconPath)));
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// ToString feeds list text search and accessibility, so it returns the plain name.
    /// </summary>
    public override string ToString() => Name;
}

public sealed class CharacterElementFilterItem
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public Brush Fill { get; set; }
    public override string ToString() => Label;
}
