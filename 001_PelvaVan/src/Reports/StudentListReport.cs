/*
 * Lists each student on one row: roll number for the current semester, registration number, name,
 * gender, caste short name, birth date, mother's name, Saral ID, the Apaar and Pen values joined
 * together, and height and weight. In semester 2 the second measurements are used, falling back to
 * the first ones when they are missing.
 */
using PelvaVan.Models;
using PelvaVan.Services;
using System.Linq;
using System.Text;
using Texts = ajf.atd;

namespace PelvaVan.Reports;

public class StudentListReport : Report
{
    public override bool UsesAngled => true;
    public override string Title => Texts.BY();
    public override bool PageFooter => true;
    public override string Description => Texts.YX();
    public override string Icon => Texts.Yx();
    public override bool Landscape => true;

    protected override void Body(StringBuilder h, ReportData d,
        ReportOptions o)
    {
        bool sem2 = d.Sem == 2;
        h.Append(Texts.Yl());
        Header(h, d, Texts.BY(), Texts.Rd() + d.YearText);
        ClassMeta(h, d, true);
        h.Append(Texts.YY());
        h.Append(Texts.Yy());
        h.Append(Texts.YZ());
        h.Append(Rot(Texts.Yz(), o, Texts.aG(), 1)).Append(Rot(Texts.yA(), o, Texts.aG(), 1));
        h.Append(Texts.Yi());
        foreach (var s in d.Students)
        {
            h.Append($"{Texts.nd()}{s.RollNo(d.Sem)}{Texts.nE()}{H(s.RegNo)}{Texts.wD()}{H(s.StudentName)}{Texts.ne()}");
            h.Append($"{Texts.nF()}{H(s.Gender == 2 ? Texts.LA() : Texts.kz())}{Texts.nE()}{H(d.CasteShort(s.CastCat))}{Texts.ne()}");
            h.Append($"{Texts.nF()}{FormatDate(s.BirthDate)}{Texts.wD()}{H(s.MotherName)}{Texts.nE()}{H(s.StudentSaralID)}{Texts.ne()}");
            // Apaar and Pen are combined into a single cell with a separator.
            h.Append($"{Texts.nF()}{H(Join(Texts.GC(), s.Apaar, s.Pen))}{Texts.ne()}");
            // In semester 2 a missing Height2 falls back to Height, so Height2 null and Height 120
            // prints 120; weight works the same way, and semester 1 always uses the first values.
            h.Append($"{Texts.nF()}{N(sem2 ? s.Height2 ?? s.Height : s.Height)}{Texts.nE()}{N(sem2 ? s.Weight2 ?? s.Weight : s.Weight)}{Texts.nf()}");
        }

        h.Append(Texts.wF());
        Signatures(h, d, Texts.Ns(), Texts.Nt());
        Footnote(h, d);
        h.Append(Texts.wh());
    }
}
