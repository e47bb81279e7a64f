namespace LanbeTia.Agent.Tools;

/// <summary>A web search service behind the web_search tool.</summary>
public interface ISearchProvider
{
    string Name { get; }
    Task<IReadOnlyList<SearchHit>> SearchAsync(string query, int count, CancellationToken ct);
}

/// <summary>What the tools may read and change in the running SolreLix app.</summary>
public interface ISolreLixHost
{
    SolreLixState GetState();
    ProfileSnapshot? GetProfile(string exe);
    ProfileSnapshot SaveProfile(ProfileSnapshot s);
    bool IsAntiCheatGame(string exe);
    (bool ok, string message) Start(string exe);
    (bool ok, string message) Stop();
}

/// <summary>The conversational preset engine; a turn refines the current proposal until Reset.</summary>
public interface IPresetEngine
{
    void Reset();
    PresetProposal Turn(string request);
}
