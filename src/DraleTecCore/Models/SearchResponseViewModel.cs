namespace DraleTecCore.Models;

/// <summary>One page of a search: the rows, the count of all matches, and any summary figures.</summary>
public class SearchResponseViewModel
{
    public SearchResponseViewModel()
    {
    }

    /// <summary>A queue page with the ids to flag as in session and as waiting payment.</summary>
    public SearchResponseViewModel(object data, int total, HashSet<int> inSessionImportantIds, HashSet<int> waitingImportantIds)
    {
        Data = data;
        Total = total;
        Meta = new { InSessionImportantIds = inSessionImportantIds, WaitingImportantIds = waitingImportantIds };
    }

    public int Total { get; set; }
    public object? Data { get; set; }
    public object? Meta { get; set; }
    public object? SearchTotal { get; set; }
}

/// <summary>Paging of a search: rows to pass over, then rows to return.</summary>
public abstract class BaseSearchModel
{
    public int Skip { get; set; }
    public int Take { get; set; } = 10;
}
