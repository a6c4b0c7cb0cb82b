namespace PelvaVan.Services;

/// <summary>
/// ‘정리 점검표’의 항목 하나 — 단계·영역·학년·반·학급 글·알림과 가리키는 화면이에요.
/// </summary>
public record CheckItem(CheckLevel Level, string Area, int Std, int Div, string ClassText,
                        string Message, string Page)
{
    /// <summary>단계의 보이는 글이에요.</summary>
    public string LevelText => Level switch
    {
        CheckLevel.Error => L.Pick("Error", "错误"),
        CheckLevel.Missing => L.Pick("Missing", "缺失"),
        _ => L.Pick("Warning", "警告"),
    };

    /// <summary>가리키는 화면의 제목이에요.</summary>
    public string PageText => Page switch
    {
        ResultPage.Departments => "学年编制",
        ResultPage.Subjects => "在校生作成失败科目公布",
        ResultPage.Homeroom => "撤销担任老师设置",
        ResultPage.Search => "Сообщение",
        ResultPage.Roster => "学生名断",
        _ => "Warning",
    };
}

/// <summary>‘정리 점검표’의 항목 하나의 단계예요.</summary>
public enum CheckLevel { Error, Missing, Warning, Info }
