/*
 * Holds a catalogue of domains, capacities, rubrics, remarks and statements, deserialized from a
 * JSON script fetched through Db.Script, and answers lookups by number, code, semester or id.
 * Current runs Load on first access and keeps the result in a static field for later calls. Load
 * also builds the id dictionaries that Remark and Statement read, so a bank built any other way
 * finds no remark or statement by id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace PelvaVan.Models;

public sealed class HpcBank
{
    public const int DomainCount = 6;

    private static HpcBank? current;

    public static bool ForStd(int std) => std == 1 || std == 2;

    public static readonly string[] RowNames = [ajf.atd.nj(), ajf.atd.nK(), ajf.atd.nk()];
    public static readonly string[] RowNamesShort = [ajf.atd.nL(), ajf.atd.nl(), ajf.atd.nM()];
    public static readonly string[] LevelNames = [ajf.atd.nm(), ajf.atd.nN(), ajf.atd.nn()];

    /// <summary>
    /// The first access loads and caches the bank; every later access returns that same instance.
    /// </summary>
    public static HpcBank Current => current ?? (current = Load());

    private static HpcBank Load()
    {
        string json = PelvaVan.Data.Db.Script(ajf.atd.nJ());
        HpcBank? bank = System.Text.Json.JsonSerializer.Deserialize<HpcBank>(json,
            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // A null deserialization result falls back to an empty bank, whose lists and id
        // dictionaries are then all empty.
        HpcBank b = bank ?? new HpcBank();
        // ToDictionary throws if two remarks share an Id, so a duplicate id makes Load fail; the
        // same holds for statements below.
        b.remarksById = System.Linq.Enumerable.ToDictionary(b.Remarks, d => d.Id);
        b.statementsById = System.Linq.Enumerable.ToDictionary(b.Statements, d => d.Id);
        return b;
    }

    public List<HpcDomain> Domains { get; set; } = [];
    public List<HpcCapacity> Capacities { get; set; } = [];
    public List<HpcRubric> Rubrics { get; set; } = [];
    public List<HpcRemark> Remarks { get; set; } = [];
    [System.Text.Json.Serialization.JsonPropertyName("kamgiri")]
    public List<HpcStatement> Statements { get; set; } = [];

    /// <summary>
    /// Never returns null: an unknown number yields a placeholder whose Label is the number as
    /// text, e.g. 7 gives "7".
    /// </summary>
    public HpcDomain Domain(int no) => Domains.FirstOrDefault(d => d.No == no) ?? new HpcDomain { No = no, Label = no.ToString() };

    public IEnumerable<HpcCapacity> CapacitiesIn(int domain) => Capacities.Where(c => c.Domain == domain);

    public HpcCapacity? Capacity(string code) => Capacities.FirstOrDefault(c => c.Code == code);

    /// <summary>
    /// Falls back in three steps: exact code, semester and girl flag; then any flag for that code
    /// and semester; then any rubric with the code. E.g. asking for code X, semester 2, girl true
    /// when only (X, 1, 0) exists returns that rubric from the last step.
    /// </summary>
    public HpcRubric? Rubric(string code, int sem, bool girl)
    {
        if (string.IsNullOrEmpty(code)) return null;
        int g = girl ? 1 : 0;
        return Rubrics.FirstOrDefault(r => r.Code == code && r.Sem == sem && r.Girl == g)
            ?? Rubrics.FirstOrDefault(r => r.Code == code && r.Sem == sem)
            ?? Rubrics.FirstOrDefault(r => r.Code == code);
    }

    public IEnumerable<HpcRemark> RemarksFor(string code) => Remarks.Where(r => r.Code == code);

    private Dictionary<int, HpcRemark> remarksById = new();

    public HpcRemark? Remark(int id) => remarksById.TryGetValue(id, out HpcRemark? v) ? v : null;

    public IEnumerable<HpcStatement> StatementsFor(int domain, bool strength) =>
        Statements.Where(s => s.Domain == domain && s.IsStrength == strength);

    private Dictionary<int, HpcStatement> statementsById = new();

    public HpcStatement? Statement(int id) => statementsById.TryGetValue(id, out HpcStatement? v) ? v : null;
}
