/*
 * Keeps an ordered list of string key/value pairs that is parsed from and written back to a single
 * '|'-split text of key=value parts. Typed accessors build keys from a prefix plus semester and
 * domain numbers and store capacities as codes, remarks, strengths and improvements as ';'-split
 * id lists, and levels as three numbers. ToString writes a fixed block of capacity, strength,
 * improvement and remark keys first, even when empty, then appends every other non-empty entry.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PelvaVan.Models;

public sealed class HpcRecord
{
    private readonly List<KeyValuePair<string, string>> entries = [];

    /// <summary>
    /// Also true when there are no entries at all, since All over an empty list is true.
    /// </summary>
    public bool IsEmpty => entries.All(kv => string.IsNullOrWhiteSpace(kv.Value));

    public static HpcRecord Parse(string text)
    {
        HpcRecord record = new();
        if (string.IsNullOrWhiteSpace(text)) return record;
        foreach (string part in text.Split('|'))
        {
            int eq = part.IndexOf('=');
            // Skips parts with no '=' or an empty key such as "=x"; the key is trimmed but the
            // value is kept as is, and a repeated key keeps its last value through Set.
            if (eq <= 0) continue;
            record.Set(part[..eq].Trim(), part[(eq + 1)..]);
        }
        return record;
    }

    /// <summary>
    /// A missing key makes FirstOrDefault return a default pair with a null Value, which falls back
    /// to the shared default text.
    /// </summary>
    public string Get(string key) => entries.FirstOrDefault(kv => kv.Key == key).Value ?? ajf.atd.aG();

    public void Set(string key, string value)
    {
        value ??= ajf.atd.aG();
        // Overwriting a key keeps its original position, so the order of entries stays stable
        // across edits.
        int i = entries.FindIndex(kv => kv.Key == key);
        if (i >= 0) entries[i] = new KeyValuePair<string, string>(key, value);
        else entries.Add(new KeyValuePair<string, string>(key, value));
    }

    public string Capacity(int sem, int domain) => Get($"{ajf.atd.nO()}{sem}{ajf.atd.eP()}{domain}").Trim();

    public void SetCapacity(int sem, int domain, string code) => Set($"{ajf.atd.nO()}{sem}{ajf.atd.eP()}{domain}", code);

    public List<int> Remarks(int sem, int domain) => ParseIds($"{ajf.atd.no()}{sem}{ajf.atd.eP()}{domain}");

    public void SetRemarks(int sem, int domain, IEnumerable<int> ids) =>
        WriteIds($"{ajf.atd.no()}{sem}{ajf.atd.eP()}{domain}", ids);

    public List<int> Strengths(int domain) => ParseIds($"{ajf.atd.nP()}{domain}");

    public void SetStrengths(int domain, IEnumerable<int> ids) => WriteIds($"{ajf.atd.nP()}{domain}", ids);

    public List<int> Improvements(int domain) => ParseIds($"{ajf.atd.np()}{domain}");

    public void SetImprovements(int domain, IEnumerable<int> ids) => WriteIds($"{ajf.atd.np()}{domain}", ids);

    public int[] Levels(int sem, int domain) =>
        ReadLevels($"{ajf.atd.nQ()}{sem}{ajf.atd.eP()}{domain}");

    public void SetLevels(int sem, int domain, int[] levels) =>
        WriteLevels($"{ajf.atd.nQ()}{sem}{ajf.atd.eP()}{domain}", levels);

    public int[] YearLevels() => ReadLevels(ajf.atd.nq());

    public void SetYearLevels(int[] levels) => WriteLevels(ajf.atd.nq(), levels);

    private int[] ReadLevels(string key)
    {
        // Always yields exactly three levels in the range 0 to 3; missing, non-numeric or
        // out-of-range parts become 0 and extra parts are ignored, e.g. "2,x,5,1" gives [2, 0, 0].
        string[] parts = Get(key).Split(',');
        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, 3), index =>
        {
            int level = 0;
            if (index >= parts.Length || !int.TryParse(parts[index], out level) || level < 0 || level > 3) return 0;
            return level;
        }));
    }

    private void WriteLevels(string key, int[] levels)
    {
        // An all-zero array is stored as the same fallback value Get returns for a missing key, so
        // ToString drops it as empty.
        Set(key, System.Linq.Enumerable.All(levels, l => l == 0) ? ajf.atd.aG() : string.Join(ajf.atd.iz(), levels));
    }

    public string Siblings { get => Get(ajf.atd.nR()); set => Set(ajf.atd.nR(), value); }

    public string SiblingAges { get => Get(ajf.atd.nr()); set => Set(ajf.atd.nr(), value); }

    public string Area { get => Get(ajf.atd.nS()); set => Set(ajf.atd.nS(), value); }

    public string AttendanceReason { get => Get(ajf.atd.ns()); set => Set(ajf.atd.ns(), value); }

    public int CapacityCount(int? sem = null)
    {
        // Counts domains 1 to 6 whose trimmed capacity code is not blank, in one semester or in
        // both; e.g. 3 in semester 1 and 2 in semester 2 give 5 when sem is null.
        int[] semesters = sem.HasValue ? [sem.Value] : [1, 2];
        return semesters.Sum(s => System.Linq.Enumerable.Count(System.Linq.Enumerable.Range(1, 6), d => Capacity(s, d).Length > 0));
    }

    private List<int> ParseIds(string key)
    {
        // Drops parts that are not positive integers and keeps only the first of any duplicate,
        // e.g. "4;x;0;4;7;" gives [4, 7].
        return Get(key)
            .Split(';', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
            .Select(s => int.TryParse(s, out int id) ? id : 0)
            .Where(id => id > 0)
            .Distinct()
            .ToList();
    }

    private void WriteIds(string key, IEnumerable<int> ids)
    {
        // Each distinct id is followed by the terminator text, so an empty sequence writes an
        // empty string.
        Set(key, string.Concat(ids.Distinct().Select(id => id.ToString() + ajf.atd.ln())));
    }

    public override string ToString()
    {
        // Fixed keys: 12 capacities for two semesters and six domains, 6 strengths, 6
        // improvements, then 12 remarks, 36 in all.
        List<string> order = new();
        for (int sem = 1; sem <= 2; sem++)
            for (int del = 1; del <= 6; del++)
                order.Add($"{ajf.atd.nO()}{sem}{ajf.atd.eP()}{del}");
        for (int del = 1; del <= 6; del++) order.Add($"{ajf.atd.nP()}{del}");
        for (int del = 1; del <= 6; del++) order.Add($"{ajf.atd.np()}{del}");
        for (int sem = 1; sem <= 2; sem++)
            for (int del = 1; del <= 6; del++) order.Add($"{ajf.atd.no()}{sem}{ajf.atd.eP()}{del}");
        StringBuilder sb = new();
        foreach (string d in order)
        {
            // Fixed keys are always written, even with empty values, so the output has a stable
            // shape.
            sb.Append(sb.Length == 0 ? ajf.atd.aG() : ajf.atd.eO()).Append(d).Append('=').Append(Get(d));
        }
        // Levels, sibling, area and attendance entries, along with any unknown keys, are appended
        // only when non-empty.
        foreach (KeyValuePair<string, string> kv in entries.Where(kv => !order.Contains(kv.Key) && kv.Value.Length > 0))
            sb.Append('|').Append(kv.Key).Append('=').Append(kv.Value);
        return sb.ToString();
    }
}
