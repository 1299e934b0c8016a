/*
 * Builds the display state for a character overview page from a CharacterOverviewModel. The
 * constructor settles the game (given or inferred), derives the element brushes from one hue, and
 * projects each model list into row objects. Facts are built from the finished skill rows, and the
 * section rail is built last, because it reads the Has* flags over those lists. Hero and ambience
 * art come from the image cache when present; otherwise Later loads them on the thread pool and
 * raises PropertyChanged on the constructing thread's dispatcher. The site language, rotation
 * words, surface and host-expansion setters then change single properties and notify for them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using GI_Subtitles.Services.Characters;

namespace GI_Subtitles.Views
{
    public sealed class CharacterOverviewViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Number of team hosts drawn before ShowAllTeamHosts; with 9 hosts, 6 are shown and
        /// HiddenTeamHosts is 3.
        /// </summary>
        public const int TeamHostCap = 6;

        /// <summary>
        /// Fixed once the game is known; every element brush comes from it, and ElementText is
        /// recomputed from it on each read.
        /// </summary>
        private readonly Color _hue;
        /// <summary>
        /// Null until art is found in the cache or a background load in Later delivers it on the
        /// dispatcher.
        /// </summary>
        private ImageSource? _heroArt;
        private ImageSource? _heroAmbience;
        private bool _darkSurface;
        /// <summary>
        /// Only ever set to true, by ShowAllTeamHosts; nothing resets it.
        /// </summary>
        private bool _allTeamHostsShown;
        private bool _canOpenCharacters;
        /// <summary>
        /// Stat goals and the page link use this until SetSiteLanguage supplies another language.
        /// </summary>
        private string _siteLanguage = "pl";
        /// <summary>
        /// Team cards are labelled with these words at construction; SetRotationWords replaces
        /// them.
        /// </summary>
        private RotationWords _rotationWords = RotationWords.English;

        public CharacterOverviewViewModel(CharacterOverviewModel model)
        {
            // A null model throws before any derived state is built.
            Model = model ?? throw new ArgumentNullException(nameof(model));

            // An empty game string triggers inference from skill kinds and slots, which can still
            // return empty. Lower-cased like the manifest ids, since the catalog may write the
            // game capitalised and the zoom and the per-game keys are lower-case.
            Game = (model.Game.Length > 0 ? model.Game : InferGame(model)).ToLowerInvariant();
            // Takes the lower-cased Game, so it must follow the Game assignment.
            _hue = ElementPalette.For(Game, model.ElementKey);
            ElementFill = ElementPalette.Brush(_hue);
            ElementInk = ElementPalette.Brush(ElementPalette.InkOn(_hue));
            ElementSoft = ElementPalette.Brush(_hue, 64);
            ElementWash = ElementPalette.Brush(_hue, 31);
            HeroWash = Wash(_hue);
            HeroTint = Tint(_hue);

            // Rank-kinded rows leave the skill list for a progression strip.
            var skills = model.Skills.Where(s => !SkillMarkers.IsRankKind(s.Kind)).ToList();
            // The flag is true for the first row of each run of one kind, e.g. kinds normal,
            // skill, skill, burst give true, true, false, true; runs are judged on the filtered
            // list, so a rank row between two skills does not split their run.
            Skills = skills.Select((s, i) => SkillRow.From(s, i == 0 || skills[i - 1].Kind != s.Kind)).ToList();
            // Looks only at the filtered list, so summaries on rank rows do not count.
            HasAiSummaries = skills.Any(s => s.AiSummary.Length > 0);

            var progression = model.Skills.Where(s => SkillMarkers.IsRankKind(s.Kind)).ToList();
            // Labels are the rank letter plus a 1-based position, e.g. three rows give letter+1,
            // letter+2, letter+3; a single row is flagged both first and last.
            Progression = progression.Select((s, i) => new ProgressionRow(
                SkillMarkers.RankLetterOfKind(s.Kind) + (i + 1), s, i == 0, i == progression.Count - 1)).ToList();
            // Built from the first rank row's kind, e.g. "Eidolon" gives "Char_Tab_eidolon";
            // BuildSections uses it as the Ranks label key.
            ProgressionKey = progression.Count > 0 ? "Char_Tab_" + progression[0].Kind.ToLowerInvariant() : "";
            // Groups left with no options are dropped.
            SetGroups = model.SetGroups.Select(SetGroupRow.From).Where(g => g.Options.Count > 0).ToList();
            // Slots with no stats are dropped, which keeps shorts[0] below valid.
            MainStats = model.MainStats.Where(m => m.Stats.Count > 0).Select(m =>
            {
                // The English name at the same index is shortened when present and non-empty;
                // otherwise the listed stat is used.
                var shorts = m.Stats.Select((s, i) => CharacterOverviewBuilder.ShortStatName(i < m.EnglishStats.Count && m.EnglishStats[i].Length > 0 ? m.EnglishStats[i] : s)).ToList();
                // Alternatives carries its own leading separator, e.g. ATK%, HP%, DEF% gives
                // Primary "ATK%" and " / HP% / DEF%"; a single stat gives "".
                return new MainStatRow
                {
                    SlotKey = m.SlotKey,
                    Icon = SlotIcons.For(m.Slot),
                    Primary = shorts[0],
                    Alternatives = shorts.Count > 1 ? " / " + string.Join(" / ", shorts.Skip(1)) : "",
                    Gloss = GlossOf(shorts, GlossInputs(shorts, m.Stats), " / "),
                };
            }).ToList();
            // Ranks follow list order starting at 1, and the English name is taken from
            // SubStatsEnglish at the same index when it is there.
            SubStats = model.SubStats.Select((s, i) =>
            {
                var name = CharacterOverviewBuilder.ShortStatName(i < model.SubStatsEnglish.Count && model.SubStatsEnglish[i].Length > 0 ? model.SubStatsEnglish[i] : s);
                // One name per row, so the separator never appears.
                return new RankedStat { Rank = i + 1, Name = name, Gloss = GlossOf([name], GlossInputs([name], [s]), "") };
            }).ToList();
            Weapons = model.Weapons.Select(w => new WeaponRow(w, Game)).ToList();
            // Built with the starting language and rebuilt by SetSiteLanguage.
            StatGoals = StatGoalRow.For(model.StatGoals, _siteLanguage);
            // A tip shows its AI tag only when it is AI and the build is not itself flagged as AI.
            Tips = model.Highlights.Select(h => new TipRow(h, Game)
            {
                ShowAiTag = h.IsAi && !(model.HasBuild && model.BuildIsAi),
            }).ToList();
            MaterialsAscension = model.MaterialsAscension.Select(m => new MaterialRow(m)).ToList();
            MaterialsSkills = model.MaterialsSkills.Select(m => new MaterialRow(m)).ToList();
            Links = model.Links.Select(l => new LinkRow(l.Label, l.Url, l.IconKey, l.Monogram)).ToList();
            // The first guide entry becomes the parsed summary, and the rest become rows with the
            // first one flagged; three entries give a summary from entry 0 and two rows, the first
            // flagged.
            if (model.Guide.Count > 0)
            {
                Summary = GuideBlock.Parse(model.Guide[0].Body);
                Guide = model.Guide.Skip(1).Select((g, i) => new GuideRow(g.Heading, g.Body, i == 0)).ToList();
            }
            else
            {
                // Without a guide, each playstyle line stands in as its own lede.
                Summary = model.Playstyle.Select(p => new GuideBlock(p, true)).ToList();
                Guide = Array.Empty<GuideRow>();
            }
            // Takes the filtered Skills rows, so it must run after Skills is set.
            Facts = BuildFacts(model, Skills);
            Teams = model.Teams.Select(t => new TeamCardRow(t, _rotationWords)).ToList();
            TeamHosts = model.TeamHosts.Select(h => new TeamHostRow(h)).ToList();
            // Cards are preferred; without them, the bare teammate names become chips with no
            // icon.
            TeammateCards = model.TeammateCards.Count > 0
                ? model.TeammateCards.Select(t => new TeammateChip(t.Name, t.IconPath)).ToList()
                : model.Teammates.Select(n => new TeammateChip(n, null)).ToList();
            // Reads the Has* flags over all of the lists above, so it must stay last among them;
            // the rail is not rebuilt afterwards.
            Sections = BuildSections();
            // A cache hit lets the view open with art already in place.
            _heroArt = HeroArtCached(model);
            // With neither a splash nor an icon path there is nothing to load, and HasNoArt stays
            // true.
            if (_heroArt == null && (model.SplashPath != null || model.IconPath != null))
            {
                // The four art flags depend on _heroArt, so each is re-announced once it arrives.
                Later(() => LoadHeroArt(model), a =>
                {
                    _heroArt = a;
                    Changed(nameof(HeroArt));
                    Changed(nameof(HasSplash));
                    Changed(nameof(HasPortraitArt));
                    Changed(nameof(HasNoArt));
                });
            }
            // A missing or empty ambience path skips the backdrop entirely.
            if (HasAmbience)
            {
                // Size 688 matches the size PrepareVisuals loads for the ambience.
                _heroAmbience = IconImages.LargeCachedOrNull(model.AmbiencePath, 688);
                if (_heroAmbience == null)
                {
                    Later(() => IconImages.LoadLarge(model.AmbiencePath, 688), a =>
                    {
                        _heroAmbience = a;
                        Changed(nameof(HeroAmbience));
                        Changed(nameof(HasHeroAmbience));
                    });
                }
            }
        }

        public CharacterOverviewModel Model { get; }

        /// Pre-decodes the model's art so the view appears with images ready.
        public static void PrepareVisuals(CharacterOverviewModel? model)
        {
            if (model == null) return;
            LoadHeroArt(model);
            IconImages.Load(model.IconPath, 84);
            IconImages.LoadLarge(model.AmbiencePath, 688);
            foreach (var s in model.Skills)
                IconImages.Load(s.IconPath, SkillMarkers.IsRankKind(s.Kind) ? 36 : 40);
            foreach (var set in model.SetGroups.SelectMany(g => g.Options))
                IconImages.Load(set.IconPath, 24);
            foreach (var w in model.Weapons)
                IconImages.Load(w.IconPath, 40);
            foreach (var member in model.Teams.SelectMany(t => t.Members))
                IconImages.Load(member.IconPath, 44);
            foreach (var step in model.Teams.SelectMany(t => t.Rotations).SelectMany(r => r.Steps))
            {
                IconImages.Load(step.IconPath, 44);
                foreach (var action in step.Actions)
                {
                    IconImages.Load(action.IconPath, 40);
                    IconImages.Load(action.AltIconPath, 40);
                }
            }
            foreach (var chip in model.TeammateCards)
                IconImages.Load(chip.IconPath, 44);
            foreach (var host in model.TeamHosts)
                IconImages.Load(host.IconPath, 44);
            foreach (var tip in model.Highlights)
                IconImages.Load(tip.IconPath, 28);
            foreach (var m in model.MaterialsAscension.Concat(model.MaterialsSkills))
                IconImages.Load(m.IconPath, 20);
        }

        /// <summary>
        /// A splash path wins and loads large at 760; otherwise the icon loads at 200.
        /// </summary>
        private static ImageSource? LoadHeroArt(CharacterOverviewModel model) =>
            model.SplashPath is { } splash ? IconImages.LoadLarge(splash, 760) : IconImages.Load(model.IconPath, 200);

        /// <summary>
        /// Makes the same splash-or-icon choice as LoadHeroArt with the same sizes, but only reads
        /// the cache, returning null when nothing is cached.
        /// </summary>
        private static ImageSource? HeroArtCached(CharacterOverviewModel model) =>
            model.SplashPath is { } splash ? IconImages.LargeCachedOrNull(splash, 760) : IconImages.CachedOrNull(model.IconPath, 200);

        /// Element hue fading across the hero.
        private static Brush Wash(Color hue)
        {
            // Angle 0 makes a horizontal gradient from alpha 36 down to alpha 8; freezing makes
            // the brush immutable so it can be shared.
            var b = new LinearGradientBrush(Color.FromArgb(36, hue.R, hue.G, hue.B), Color.FromArgb(8, hue.R, hue.G, hue.B), 0);
            b.Freeze();
            return b;
        }

        /// A vertical wash of the element hue, clear at the top and strongest toward the bottom.
        private static Brush Tint(Color hue)
        {
            var b = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            // Transparent down to 35% of the height, peaking at alpha 46 at 80%, then easing to 31
            // at the bottom.
            b.GradientStops.Add(new GradientStop(Color.FromArgb(0, hue.R, hue.G, hue.B), 0.35));
            b.GradientStops.Add(new GradientStop(Color.FromArgb(46, hue.R, hue.G, hue.B), 0.8));
            b.GradientStops.Add(new GradientStop(Color.FromArgb(31, hue.R, hue.G, hue.B), 1));
            b.Freeze();
            return b;
        }

        /// Retargets the page link and stat goals for the selected site language.
        internal void SetSiteLanguage(string language)
        {
            // Empty input, or the current language in any letter case, changes nothing and raises
            // no notifications.
            if (string.IsNullOrEmpty(language) || string.Equals(language, _siteLanguage, StringComparison.OrdinalIgnoreCase)) return;
            _siteLanguage = language;
            // PageUrl is computed from _siteLanguage on each read, so raising the notification is
            // enough.
            Changed(nameof(PageUrl));
            Changed(nameof(HasPageUrl));
            StatGoals = StatGoalRow.For(Model.StatGoals, language);
            Changed(nameof(StatGoals));
        }

        /// Relabels the team cards for the rotation language.
        internal void SetRotationWords(RotationWords words)
        {
            // Null, or the words already in use, is ignored.
            if (words == null || words == _rotationWords) return;
            _rotationWords = words;
            // The new words are stored first; if no team has rotations, the existing cards are
            // kept as they are.
            if (!Model.Teams.Any(t => t.Rotations?.Count > 0)) return;
            Teams = Model.Teams.Select(t => new TeamCardRow(t, words)).ToList();
            Changed(nameof(Teams));
        }

        /// The element colour grading legibly on the current surface; for the element text over the panel.
        internal void SetSurface(bool dark)
        {
            // Raises nothing when the surface is unchanged.
            if (_darkSurface == dark) return;
            _darkSurface = dark;
            Changed(nameof(ElementText));
        }

        public string Game { get; }
        public string Name => Model.Name;
        public string NameGloss => Model.NameGloss ?? "";
        public string Initial => InitialOf(Model.Name);
        public string? IconPath => Model.IconPath;
        public string RarityText => Model.RarityText;
        public string RarityTier => Tier(Game, Model.Rarity);
        /// <summary>
        /// A single letter such as "S" counts as a rank; a digit such as "5" does not, and then
        /// ShowStars is true.
        /// </summary>
        public bool IsRank => RarityText.Length == 1 && char.IsLetter(RarityText[0]);
        public bool ShowStars => RarityText.Length > 0 && !IsRank;
        public string Element => Model.Element;
        public string WeaponType => Model.WeaponType;
        public string Role => Model.Role;
        public string GameVersion => Model.GameVersion;

        public Brush ElementFill { get; }
        public Brush ElementInk { get; }
        public Brush ElementSoft { get; }
        public Brush ElementWash { get; }
        public Brush HeroWash { get; }
        /// Element hue readable on the current surface.
        public Brush ElementText => ElementPalette.Brush(ElementPalette.Readable(_hue, _darkSurface));
        public ImageSource? HeroAmbience => _heroAmbience;
        public bool HasHeroAmbience => _heroAmbience != null;
        public Point AmbienceFocal => new(Model.AmbienceFocalX, Model.AmbienceFocalY);
        public Brush HeroTint { get; }
        public ImageSource? HeroArt => _heroArt;
        /// <summary>
        /// For any state of _heroArt, exactly one of HasSplash, HasPortraitArt and HasNoArt is
        /// true.
        /// </summary>
        public bool HasSplash => _heroArt != null && Model.SplashPath != null;
        public bool HasPortraitArt => _heroArt != null && Model.SplashPath == null;
        public bool HasNoArt => _heroArt == null;

        /// Per-game zoom for the hero art.
        public double HeroArtZoom => Game switch
        {
            "genshin" => 1.90,
            "starrail" => 1.55,
            _ => 1.45,
        };

        public IReadOnlyList<SectionLink> Sections { get; }
        public IReadOnlyList<GuideBlock> Summary { get; }
        public bool HasSummary => Summary.Count > 0;
        /// Whether the character has its own illustrated backdrop.
        public bool HasAmbience => !string.IsNullOrEmpty(Model.AmbiencePath);
        public string AmbienceAlt => Model.AmbienceAlt;
        public IReadOnlyList<FactTile> Facts { get; }
        public bool HasGlance => HasSummary || Facts.Count > 0;

        /// Whether the glance section shows its own heading.
        public bool ShowGlanceHeading => HasSummary;
        public IReadOnlyList<SkillRow> Skills { get; }
        public bool HasSkills => Skills.Count > 0;
        public bool HasAiSummaries { get; }
        public IReadOnlyList<string> Playstyle => Model.Playstyle;
        public IReadOnlyList<ProgressionRow> Progression { get; }
        /// The resource key heading the progression strip.
        public string ProgressionKey { get; }
        public bool HasProgression => Progression.Count > 0;
        public bool HasBuild => Model.HasBuild;
        public bool IsOfficialBuild => Model.HasOfficialBuild;
        public bool IsAiBuild => Model.HasBuild && Model.BuildIsAi;
        public string BuildNote => IsAiBuild ? Model.BuildNote : "";
        public IReadOnlyList<SetGroupRow> SetGroups { get; }
        public IReadOnlyList<MainStatRow> MainStats { get; }
        public IReadOnlyList<RankedStat> SubStats { get; }
        public IReadOnlyList<WeaponRow> Weapons { get; }
        public IReadOnlyList<StatGoalRow> StatGoals { get; private set; }
        public bool HasStatGoals => StatGoals.Count > 0;
        /// <summary>
        /// Tips alone or stat goals alone are enough to show the build section.
        /// </summary>
        public bool HasBuildSection => HasBuild || Tips.Count > 0 || HasStatGoals;
        public IReadOnlyList<TeamCardRow> Teams { get; private set; }
        public bool HasTeamCards => Teams.Count > 0;
        public IReadOnlyList<string> Teammates => Model.Teammates;
        public IReadOnlyList<TeammateChip> TeammateCards { get; }
        /// <summary>
        /// Chips stand in only when there are no team cards.
        /// </summary>
        public bool ShowTeammates => Teams.Count == 0 && TeammateCards.Count > 0;
        public bool HasTeams => Teams.Count > 0 || TeammateCards.Count > 0 || TeamHosts.Count > 0;

        /// Team hosts featuring the current character.
        public IReadOnlyList<TeamHostRow> TeamHosts { get; }
        public bool HasTeamHosts => TeamHosts.Count > 0;

        /// The hosts to draw - capped at six until all are shown.
        public IReadOnlyList<TeamHostRow> ShownTeamHosts =>
            !_allTeamHostsShown && TeamHosts.Count > TeamHostCap
                ? TeamHosts.Take(TeamHostCap).ToList()
                : TeamHosts;

        /// <summary>
        /// With 8 hosts this is 2 until ShowAllTeamHosts, then 0.
        /// </summary>
        public int HiddenTeamHosts => TeamHosts.Count - ShownTeamHosts.Count;
        public bool HasHiddenTeamHosts => HiddenTeamHosts > 0;

        /// <summary>
        /// Only a first call has an effect; the three dependent properties are re-announced.
        /// </summary>
        public void ShowAllTeamHosts()
        {
            if (_allTeamHostsShown) return;
            _allTeamHostsShown = true;
            Changed(nameof(ShownTeamHosts));
            Changed(nameof(HiddenTeamHosts));
            Changed(nameof(HasHiddenTeamHosts));
        }
        public bool CanOpenCharacters
        {
            get => _canOpenCharacters;
            // Only notifies when the value actually changes.
            internal set
            {
                if (_canOpenCharacters == value) return;
                _canOpenCharacters = value;
                Changed(nameof(CanOpenCharacters));
            }
        }
        public IReadOnlyList<TipRow> Tips { get; }
        public IReadOnlyList<MaterialRow> MaterialsAscension { get; }
        public IReadOnlyList<MaterialRow> MaterialsSkills { get; }
        public IReadOnlyList<LinkRow> Links { get; }
        public IReadOnlyList<GuideRow> Guide { get; }
        public bool HasTips => Model.HasTips;
        public bool HasGuide => Guide.Count > 0;
        public bool HasMaterials => MaterialsAscension.Count > 0 || MaterialsSkills.Count > 0;
        public string PageUrl => Model.PageUrlFor(_siteLanguage);
        public bool HasPageUrl => PageUrl.Length > 0;
        public bool HasLinks => HasPageUrl || Links.Count > 0;
        /// <summary>
        /// "genshin" gives "Char_Weapons_genshin"; an empty game gives the plain key.
        /// </summary>
        public string WeaponsKey => Game.Length > 0 ? "Char_Weapons_" + Game : "Char_Weapons";

        private IReadOnlyList<SectionLink> BuildSections()
        {
            var list = new List<SectionLink>();

            // Adds a rail entry only when its section is shown, so the rail keeps this order minus
            // empty sections.
            void Add(bool shown, string key, string labelKey)
            {
                if (shown) list.Add(new SectionLink(key, labelKey));
            }

            Add(HasGlance && ShowGlanceHeading, "Glance", "Char_Nav_Glance");
            Add(HasBuildSection, "Build", "Char_Section_Build");
            Add(HasSkills, "Skills", "Char_Section_Skills");
            // The label key is the per-kind ProgressionKey, not a fixed key.
            Add(HasProgression, "Ranks", ProgressionKey);
            Add(HasTeams, "Teams", "Char_Nav_Teams");
            Add(HasMaterials, "Materials", "Char_Nav_Materials");
            Add(HasGuide, "Guide", "Char_Tips_Guide");
            Add(HasLinks, "Links", "Char_Tips_Links");
            return list;
        }

        /// <summary>
        /// Produces up to three tiles, always in this order: role, signature skill, level-first.
        /// </summary>
        private static IReadOnlyList<FactTile> BuildFacts(CharacterOverviewModel model, IReadOnlyList<SkillRow> skills)
        {
            var tiles = new List<FactTile>();

            if (!string.IsNullOrWhiteSpace(model.Role))
                tiles.Add(new FactTile("Char_Fact_Role", Flatten(model.Role), null));

            // The signature skill: the ultimate first, then the fallbacks in order.
            var signature = skills.FirstOrDefault(s => s.Kind == "ultimate")
                ?? skills.FirstOrDefault(s => s.Kind == "chain" && s.Title.StartsWith("Ultimate", StringComparison.OrdinalIgnoreCase))
                ?? skills.FirstOrDefault(s => s.Kind == "liberation")
                ?? skills.FirstOrDefault(s => s.Kind == "skill");
            if (signature != null)
                tiles.Add(new FactTile("Char_Fact_Signature", SkillMarkers.WithMarker(signature.Title, signature.Marker), signature));

            // Points at the skill card leveled first.
            if (model.Leveling.Count > 0)
            {
                // Matches by exact title; with no match, the tile carries no skill and no marker.
                var first = skills.FirstOrDefault(s => s.Title == model.Leveling[0]);
                tiles.Add(new FactTile("Char_Fact_LevelFirst", SkillMarkers.WithMarker(model.Leveling[0], first?.Marker), first)
                {
                    IsAi = model.LevelingIsAi,
                });
            }

            return tiles;
        }

        /// Quality tier of a character by rarity.
        internal static string Tier(string game, int rarity)
        {
            // ZZZ tops out at rarity 4 and the others at 5, e.g. Genshin 5 gives "top", 4 gives
            // "high", 3 gives ""; ZZZ 4 gives "top" and 3 gives "high".
            var top = string.Equals(game, "zzz", StringComparison.OrdinalIgnoreCase) ? 4 : 5;
            return rarity >= top ? "top" : rarity == top - 1 ? "high" : "";
        }

        /// The first character a name begins with, as shown in the portrait's initial badge.
        internal static string InitialOf(string? name)
        {
            // Leading punctuation is skipped, e.g. "'Ratio" gives "R"; null, or a name with no
            // letter or digit, gives "?".
            foreach (var c in name ?? "")
                if (char.IsLetterOrDigit(c)) return char.ToUpperInvariant(c).ToString();
            return "?";
        }

        /// Joins the lines into one; a short line without closing punctuation reads as a lead-in and gets a colon.
        internal static string Flatten(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";

            // Trimming also strips a trailing \r, and blank lines are dropped.
            var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            var sb = new System.Text.StringBuilder();
            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                sb.Append(line);
                // The last line never gets a separator after it.
                if (i == lines.Count - 1) break;
                var last = line[^1];
                // A line of 40 characters or fewer not ending in closing punctuation gets a colon,
                // e.g. "Role" then "Main DPS" gives "Role: Main DPS", while "Deals damage." is
                // followed by a plain space.
                var lead = line.Length <= 40 && ".!?:;…)\"".IndexOf(last) < 0;
                sb.Append(lead ? ": " : " ");
            }
            return sb.ToString();
        }

        /// Whether a name is one of the short percentage stats.
        private static bool IsShortStat(string name) => name is "ATK%" or "DEF%" or "HP%";

        /// Short stats stay as they are; the others take their translation where one exists.
        private static IReadOnlyList<string> GlossInputs(IReadOnlyList<string> english, IReadOnlyList<string> translated) =>
            english.Select((e, i) => IsShortStat(e) ? e : i < translated.Count ? translated[i] : e).ToList();

        /// The translated names to set under a slot's label, or empty when no translation adds a word.
        internal static string GlossOf(IReadOnlyList<string> english, IReadOnlyList<string> translated, string separator)
        {
            // Set once any single name adds a word, and then every shown name is joined, including
            // the untranslated ones.
            var any = false;
            var shown = new List<string>();
            for (var i = 0; i < english.Count; i++)
            {
                // A blank or missing translation shows the English name, which adds no word.
                var tr = i < translated.Count && !string.IsNullOrWhiteSpace(translated[i]) ? translated[i] : english[i];
                any |= TranslatesAWord(english[i], tr);
                shown.Add(tr);
            }
            return any ? string.Join(separator, shown) : "";
        }

        /// Whether the translation holds any word the English lacks.
        internal static bool TranslatesAWord(string? english, string? translated)
        {
            if (string.IsNullOrWhiteSpace(translated)) return false;
            // Words are runs of letters or digits compared case-insensitively, so "ATK%" against
            // "atk" adds nothing.
            var words = new HashSet<string>(Words(english), StringComparer.OrdinalIgnoreCase);
            return Words(translated).Any(w => !words.Contains(w));
        }

        private static IEnumerable<string> Words(string? s) =>
            System.Text.RegularExpressions.Regex.Matches(s ?? "", @"[\p{L}\p{N}]+").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value);

        /// English first with the site's language set beneath; with nothing in English the other language takes that line.
        internal static (string Primary, string Sub) Names(string? english, string? translated)
        {
            // ("", "X") gives ("X", ""), and ("Hu", "hu") gives ("Hu", "") because the comparison
            // ignores case.
            var primary = !string.IsNullOrWhiteSpace(english) ? english! : translated ?? "";
            return (primary, string.IsNullOrWhiteSpace(translated) || string.Equals(translated, primary, StringComparison.OrdinalIgnoreCase) ? "" : translated!);
        }

        /// Guesses the game from the skill kinds and main stat slots.
        private static string InferGame(CharacterOverviewModel m)
        {
            // Null kinds and slots count as "", and all matching ignores case.
            var kinds = new HashSet<string>(m.Skills.Select(s => s.Kind ?? ""), StringComparer.OrdinalIgnoreCase);
            var slots = new HashSet<string>(m.MainStats.Select(s => s.Slot ?? ""), StringComparer.OrdinalIgnoreCase);
            // The checks run in this order and the first match wins, so a model with both "sands"
            // and "rope" is taken as genshin.
            if (kinds.Contains("constellation") || slots.Contains("sands") || slots.Contains("goblet")) return "genshin";
            if (kinds.Contains("eidolon") || kinds.Contains("technique") || slots.Contains("rope")) return "starrail";
            if (kinds.Contains("mindscape") || kinds.Contains("dodge") || slots.Contains("disc4")) return "zzz";
            if (kinds.Contains("sequence") || kinds.Contains("forte") || kinds.Contains("liberation")) return "wuwa";
            return "";
        }

        private void Later<T>(Func<T?> work, Action<T> apply) where T : class
        {
            // Captures the calling thread's dispatcher, which in this class is the constructing
            // thread's, so apply runs there.
            var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            System.Threading.Tasks.Task.Run(work).ContinueWith(t =>
            {
                // A faulted or cancelled load, or a null result, is dropped silently and leaves
                // the field as it was.
                if (t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion && t.Result is { } a)
                    dispatcher.BeginInvoke(new Action(() => apply(a)));
            }, System.Threading.Tasks.TaskScheduler.Default);
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));

        /// Sets which section the rail highlights.
        public void SetActiveSection(string key)
        {
            // Marks the entry whose key matches; an unknown key clears every entry.
            foreach (var s in Sections) s.IsActive = s.Key == key;
        }
    }
}
