/// <summary>
/// Where the helper's mouse and keyboard commands go: the real desktop, or a log file for a dry run.
/// </summary>
interface IInput
{
    void Apply(string[] command);
    void Note(string text);
    void ReleaseAll();
}
