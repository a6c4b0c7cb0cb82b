/*
 * Defines five fixed संचिका groups, each with Marathi items and optional English labels, and lists
 * them in All. A column key is a group prefix followed by a 1-based item number. IsColumn checks
 * keys against that list. TryNormalize turns typed input into the stored value: "1" to "3" for
 * rating groups, or होय/नाही for the schemes group.
 */
using PelvaVan.Services;

namespace PelvaVan.Models;

/// <summary>
/// One संचिका row-group: Marathi heading, sub-item numbering prefix, and
/// the fixed text items (or rating items).
/// </summary>
public sealed class SanchikaGroup
{
    /// <summary>
    /// The Schemes prefix alone decides the group's kind: every other prefix makes IsRating true.
    /// </summary>
    public required string Prefix { get; init; }
    public required string Title { get; init; }
    public required string[] Items { get; init; }
    /// <summary>
    /// Matched to Items by index. It may be shorter than Items, and any index past its end falls
    /// back to the Marathi item.
    /// </summary>
    public string[] ItemsEn { get; init; } = [];

    /// <summary>
    /// Uses the English entry when L.En is set and one exists at i. Otherwise it passes the Marathi
    /// item and the girl flag to Marathi.ForGender, so i must be a valid index into Items.
    /// </summary>
    public string Item(int i, bool girl = false) =>
        L.En && i < ItemsEn.Length ? ItemsEn[i] : Marathi.ForGender(Items[i], girl);

    public string DisplayTitle => L.T(Title);

    /// <summary>True for rating groups, false for yes/no.</summary>
    public bool IsRating => Prefix != SanchikaItems.SchemesPrefix;

    /// <summary>Sub-item number for the 0-based <paramref name="index"/>.</summary>
    public string Column(int index) => Prefix + (index + 1);
}

public static partial class SanchikaItems
{
    public const string Yes = "होय";
    public const string No = "नाही";

    public static readonly SanchikaGroup Schemes = new()
    {
        Prefix = SchemesPrefix,
        Title = "शासनाच्या योजनांचा लाभ",
        Items =
        [
            "सायकल पुरवठा", "गणवेश पुरवठा", "सेस फंड लाभ", "इयत्ता १० वी आरोग्य शिबीर",
            "मोफत पाठ्यपुस्तक", "मोफत वह्या", "इ. ५ वी ते ७ वी पुस्तके", "गुणपत्रक",
            "मोफत अन्न (MDM)", "सायकल वाटप", "गणवेश वाटप", "स्कूल बँकिंग",
            "डी.बी.टी.द्वारे रक्कम जमा", "आभा कार्ड",
        ],
        ItemsEn = [
            "Cycle supply", "Uniform supply", "Cess fund benefit", "Class-10th health camp",
            "Free textbooks", "Free notebooks", "Std 5–7 textbooks", "Report card",
            "Mid-day meal", "Cycle distribution", "Uniform distribution", "School banking",
            "DBT transfer", "ABHA card",
        ],
    };

    public static readonly SanchikaGroup Personal = new()
    {
        Prefix = PersonalPrefix,
        Title = "वैयक्तिक गुणविशेष",
        Items = [
            "आस्था (Faith)", "इच्छाशक्ति (Will)", "कृतज्ञता (Gratitude)", "क्षमता (Ability)", "जिज्ञासा (Curiosity)",
            "ज्ञानार्जनक्षमता (Learning)", "नेतृत्वक्षमता (Leadership)", "पर्यावरणाची जाण", "पालकत्व", "पुढाकार",
            "सकारात्मकता (Positivity)", "संवेदनशीलता (Sensitivity)", "सहअनुभूती (Empathy)", "सादरीकरण कौशल्य",
        ],
        ItemsEn = [
            "Faith", "Will", "Gratitude", "Ability", "Curiosity",
            "Learning ability", "Leadership", "Environmental awareness", "Guardianship", "Initiative",
            "Positivity", "Sensitivity", "Empathy", "Presentation skill",
        ],
    };

    public static readonly SanchikaGroup Social = new()
    {
        Prefix = SocialPrefix,
        Title = "सामाजिक गुणविशेष",
        Items = [
            "गरजवंताना मदत करणे", "ज्येष्ठांचा आदर, सेवा", "नियमांचे पालन", "पर्यावरण रक्षण", "पालकांशी उत्तम संवाद",
            "शिक्षकवर्गाशी उत्तम संवाद", "शिस्त पालन",
        ],
        ItemsEn = [
            "Helping the needy", "Respect and service to elders", "Following rules", "Environment protection",
            "Good communication with parents", "Good communication with teachers", "Discipline",
        ],
    };

    public static readonly SanchikaGroup StudyHabits = new()
    {
        Prefix = StudyHabitsPrefix,
        Title = "अध्ययन सवयी",
        Items = [
            "गृहपाठ पूर्ण", "ग्रंथालयाचा उपयोग", "टापटीप राखणे", "दररोज शाळेत उपस्थिती", "पालकतास हजेरी",
            "लेखनाचा सराव करणे", "वेळापत्रक पाळणे",
        ],
        ItemsEn = [
            "Homework completed", "Library use", "Tidiness", "Daily school attendance", "Parent-teacher meeting attendance",
            "Writing practice", "Timetable following",
        ],
    };

    public static readonly SanchikaGroup Interests = new()
    {
        Prefix = InterestsPrefix,
        Title = "छंद व आवडी",
        Items = [
            "गटात घोषवाक्ये देणे", "गटात समूहगीत (मराठी)", "भारूड सादरीकरण", "पारंपरिक खेळ खेळणे", "पाढेवाचन, पाठांतर करणे",
            "प्राणी व पक्ष्यांची चित्रे काढणे", "बालकविता, गोष्ट वाचन", "भाषण देणे, वक्तृत्व कौशल्य", "मातीची भांडी बनवणे",
            "वारली चित्रकला कामे", "सुविचार सादरीकरण",
        ],
        ItemsEn = [
            "Slogans in group", "Group song singing", "Bharud performance", "Playing traditional games", "Table recitation and memorisation",
            "Drawing animals and birds", "Poetry/story reading", "Speeches and oratory", "Making earthen pots", "Warli painting works",
            "Quotation recitation",
        ],
    };

    public static IReadOnlyList<SanchikaGroup> All { get; } = [Schemes, Personal, Social, StudyHabits, Interests];

    /// <summary>
    /// The tail after the prefix must parse as a number from 1 to the group's item count, with
    /// Schemes capped at 14, which matches its 14 items. For example, the Social prefix followed by
    /// "7" is valid, but followed by "8" or "0" it is not.
    /// </summary>
    public static bool IsColumn(string column) => All.Any(g =>
        column.StartsWith(g.Prefix, StringComparison.Ordinal) &&
        int.TryParse(column.AsSpan(g.Prefix.Length), out var n) &&
        n >= 1 && n <= (g.Prefix == SchemesPrefix ? 14 : g.Items.Length));

    /// <summary>
    /// Normalize a typed value to the canonical database form ("1"…"3" for
    /// rating groups, होय/नाही otherwise), or null when empty.
    /// Returns false when the text isn't a valid value for the group.
    /// </summary>
    public static bool TryNormalize(SanchikaGroup g, string? input, out string? value)
    {
        value = null;
        // Accept Marathi digits as well as Latin.
        var t = (input ?? "").Trim().ToLowerInvariant();
        // Empty, whitespace-only or "-" input succeeds with a null value, so the field is cleared
        // rather than rejected.
        if (t.Length == 0 || t == "-") return true;   // clear

        if (g.IsRating)
        {
            // Shifts each Devanagari digit by its offset from '०' to the matching Latin digit, so
            // "२" becomes "2". Other characters pass through unchanged and then fail the parse.
            t = new string(t.Select(c => c is >= '०' and <= '९' ? (char)('0' + (c - '०')) : c).ToArray());
            // The assignment inside the condition is never null, so a number from 1 to 3 yields
            // true with value set to its text. Input such as "4" or "०" returns false.
            return int.TryParse(t, out var n) && n is >= 1 and <= 3
                ? (value = n.ToString()) != null
                : false;
        }

        // Yes/no groups skip the digit mapping, so only these exact tokens match. Because the
        // input was lowercased, "YES" also matches.
        if (t is "1" or "h" or "y" or "yes" or "ह" or "ho" or "होय" or "१")
        {
            value = Yes; return true;
        }
        if (t is "0" or "n" or "no" or "न" or "नाही" or "०")
        {
            value = No; return true;
        }
        // Any other text, such as "2" in a yes/no group, is rejected and value stays null.
        return false;
    }
}
