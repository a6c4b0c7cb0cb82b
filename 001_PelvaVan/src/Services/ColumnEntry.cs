using System.Globalization;
using System.Linq;
using System.Reflection;
using PelvaVan.Models;

namespace PelvaVan.Services;

/// <summary>
/// 학생 입력(추가) 대화상자가 다루는 열 항목들이에요.
/// 대화상자는 이 정의로 칸을 그리고, 확인을 누르면 글을 <see cref="Set"/>으로 모델에 되돌려 놔요.
/// </summary>
public static class ColumnEntry
{
    /// <summary>
    /// 대화상자의 칸 정의와 순서예요.
    /// </summary>
    public static readonly Field[] Fields =
    [
        new(nameof(Student.StudentSaralID), "학생코드", Kind.Text, false, false, 90),
        new(nameof(Student.RollNo1), "출결번호", Kind.Number, false, false, 90),
        new(nameof(Student.Gender), "성별", Kind.Gender, false, false, 90),
        new(nameof(Student.CastCat), "카스트", Kind.Caste, false, false, 100),
        new(nameof(Student.BirthDate), "생년월일", Kind.Date, false, true, 105),
        new(nameof(Student.StudentName), "이름", Kind.Text, false, true, 150),
        new(nameof(StudentExtra.adhaar), "체류번호", Kind.Text, true, true, 130),
        new(nameof(StudentExtra.religion), "종교", Kind.Text, true, false, 80),
    ];

    /// <summary>키로 <see cref="Field"/>를 찾아요(없으면 예외).</summary>
    public static Field FieldOf(string key) => Fields.First(f => f.Key == key);

    /// <summary>
    /// <paramref name="f"/>가 가리키는 속성의 글을 뽑아요 — 날짜는 yy.MM.dd. 없으면 빈 글.
    /// </summary>
    public static string Get(Field f, Student s, StudentExtra x)
    {
        // Extra picks both the type that is searched and the object that is read. A Key with no
        // matching property yields null and so an empty string.
        var v = (f.Extra ? typeof(StudentExtra) : typeof(Student)).GetProperty(f.Key)?.GetValue(f.Extra ? x : s);
        if (v is null) return "";
        // A stored date that cannot be parsed is shown as stored instead of being dropped.
        return f.Kind == Kind.Date
            ? ((Parse(v.ToString()))?.ToString("yy.MM.dd") ?? v.ToString() ?? "")
            : v.ToString() ?? "";
    }

    /// <summary><paramref name="f"/>가 가리키는 속성의 숫자를 꺼내요 — 비었으면 <c>null</c>.</summary>
    public static int? GetInt(Field f, Student s) =>
        typeof(Student).GetProperty(f.Key)?.GetValue(s) as int?;

    /// <summary>
    /// 입력한 글이 옳은지 살펴요 — 옳으면 <c>null</c>. 빈 칸은 모두 옳아요.
    /// </summary>
    public static string? Check(Field f, string text)
    {
        text = text.Trim();
        // Blank input always passes, and Set turns it into null.
        if (text.Length == 0) return null;
        switch (f.Kind)
        {
            case Kind.Number:
                // int.TryParse accepts a sign, so "-3" parses but is rejected by the range test.
                return int.TryParse(text, out var n) && n >= 0 ? null
                    : $"{f.Label}에는 숫자만 넣어 주세요. ({text})";
            case Kind.Date:
                return ParseTyped(text) is not null ? null
                    : $"{f.Label}은(는) yy.MM.dd 로 넣어 주세요. ({text})";
            case Kind.Text when f.Key == nameof(StudentExtra.adhaar):
                // Hyphens and dots are ignored, so "1234-5678.9012" counts as twelve digits. Set
                // strips them the same way before storing.
                string digits = text.Replace("-", "").Replace(".", "");
                return digits.Length == 12 && digits.All(char.IsAsciiDigit) ? null
                    : $"학생코드는 숫자 12자리예요. ({text})";
            default:
                return null;
        }
    }

    /// <summary>
    /// <paramref name="text"/>를 그 속성에 맞추어 모델에 넣어요(날짜는 정해진 모양의 글, 숫자는 int).
    /// 비면 속성을 비워요.
    /// </summary>
    public static void Set(Field f, Student s, StudentExtra x, string text)
    {
        text = text.Trim();
        var obj = (object)(f.Extra ? (object)x : s);
        // The property must exist. An unknown Key throws here, unlike Get, which returns an empty
        // string.
        var p = obj.GetType().GetProperty(f.Key)!;
        // Set expects text that Check has already accepted. A non-number makes int.Parse throw,
        // and an unreadable date makes ParseTyped(...)!.Value throw. Dates are stored as text:
        // two-digit year on StudentExtra and Student.Dob's format on Student, so "2024-03-05"
        // becomes "24.03.05" or "5/3/2024".
        object? v = f.Kind switch
        {
            _ when text.Length == 0 => null,
            Kind.Number => int.Parse(text),
            Kind.Date => (f.Extra
                ? ParseTyped(text)!.Value.ToString("yy.MM.dd", CultureInfo.InvariantCulture)
                : ParseTyped(text)!.Value.ToString("d/M/yyyy", CultureInfo.InvariantCulture)),
            Kind.Text when f.Key == nameof(StudentExtra.adhaar) => text.Replace("-", "").Replace(".", ""),  // 뺄 것은 뺌
            _ => text,
        };
        p.SetValue(obj, v);
    }

    /// <summary>숫자를 <paramref name="f"/>가 가리키는 속성에 넣어요 — 비면 <c>null</c>.</summary>
    public static void SetInt(Field f, Student s, int? value) =>
        typeof(Student).GetProperty(f.Key)!.SetValue(s, value);

    /// <summary>정해진 모양의 글 → <see cref="DateTime"/> — 1950년 이하나 2100년 이상이면 <c>null</c>.</summary>
    public static DateTime? ParseTyped(string text)
        => DateTime.TryParseExact(text.Trim(), Formats, CultureInfo.InvariantCulture,
               DateTimeStyles.None, out var d) && d.Year is > 1950 and < 2100 ? d : null;

    /// <summary>날짜 글을 풀어요 — 못 풀면 <c>null</c>.</summary>
    static DateTime? Parse(string? a) =>
        DateTime.TryParseExact(a, "d/M/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// The invariant calendar maps two-digit years up to 49 into the 2000s and from 50 into the
    /// 1900s. So "240305" becomes 2024-03-05, while "50.01.01" becomes 1950, which ParseTyped then
    /// rejects because only 1951 to 2099 pass.
    /// </summary>
    static readonly string[] Formats = ["yy.MM.dd", "yy-MM-dd", "yyyy.MM.dd", "yyyy-MM-dd", "yyyyMMdd", "yyMMdd"];

    /// <summary>대화상자가 다루는 열 항목 하나예요.</summary>
    /// <param name="Key">모델 속성 이름 (표시용 이름이 아니라 코드용).</param>
    /// <param name="Kind">종류 — 숫자·날짜는 검사해요.</param>
    /// <param name="Extra"><c>true</c>면 <see cref="StudentExtra"/>, 아니면 <see cref="Student"/>.</param>
    public record Field(string Key, string Label, Kind Kind,
                        bool Extra, bool OnByDefault = false, double Width = 120);

    /// <summary>이 열의 종류 — 대화상자의 칸 모양과 검사를 가려요.</summary>
    public enum Kind { Text, Number, Date, Gender, Caste }
}
