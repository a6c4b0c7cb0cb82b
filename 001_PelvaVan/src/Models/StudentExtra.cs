/*
 * Carries one student's optional free-text details as a property bag with no logic: identifying
 * keys, then student, family, parent, guardian and bank fields. Every detail field is a nullable
 * string, so a blank value is null, and any text, is_bpl included, is stored exactly as given
 * without checks.
 */
namespace PelvaVan.Models;

// Plain-text extra details (optional), one row per student.
public class StudentExtra
{
    /// <summary>
    /// Unlike the detail fields, the two keys default to an empty string rather than null.
    /// </summary>
    public string id { get; set; } = "";
    public string student_id { get; set; } = "";
    /// <summary>
    /// Year, standard and division may be null here, whereas Presenty holds them as non-null ints.
    /// </summary>
    public int? year_id { get; set; }
    public int? std { get; set; }
    public int? div { get; set; }

    // Student block
    public string? birth_place { get; set; }
    public string? blood_group { get; set; }
    public string? permanent_address { get; set; }
    public string? religion { get; set; }
    public string? cast { get; set; }
    public string? handicap { get; set; }
    public string? handicap_type { get; set; }
    public string? adhaar { get; set; }
    public string? father_qualification { get; set; }
    public string? father_contact { get; set; }
    public string? mother_qualification { get; set; }
    public string? mother_contact { get; set; }

    // Family
    public string? is_bpl { get; set; }
    public string? if_bpl_no { get; set; }

    // Parent
    public string? parent_name { get; set; }
    public string? parent_address { get; set; }
    public string? parent_qualification { get; set; }
    public string? parent_work { get; set; }
    public string? parent_contact { get; set; }

    // Guardian
    public string? relation { get; set; }
    public string? person1 { get; set; }
    public string? person1_contact { get; set; }
    public string? person2 { get; set; }
    public string? person2_contact { get; set; }

    // Bank / other
    public string? account_no { get; set; }
    public string? bank_name { get; set; }
    public string? branch { get; set; }
    public string? ifsc { get; set; }
    public string? school_entry { get; set; }
    public string? arogya_tapasani { get; set; }
}
