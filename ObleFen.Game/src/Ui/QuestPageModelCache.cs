namespace ObleFen.Game.Ui;

/// <summary>
/// Memoise the page projected from the last displayed quest, keyed by the
/// quest's reference.
/// </summary>
internal sealed class QuestPageModelCache<TQuest>(Func<TQuest, QuestPageModel> create)
    where TQuest : class
{
    private TQuest? _quest;
    private QuestPageModel? _model;

    /// <summary>Commit the displayed quest and return its page; no quest yields no page.</summary>
    public QuestPageModel? Update(TQuest? quest)
    {
        // Reference equality is used, so an equal but new quest is rebuilt and a mutated same
        // instance is not. Read must run before _quest changes, or it would return the stale
        // model.
        if (!ReferenceEquals(quest, _quest))
        {
            // A null quest caches null.
            _model = Read(quest);
            _quest = quest;
        }

        return _model;
    }

    /// <summary>
    /// This read is side-effect free: it never stores or overwrites the
    /// cached model.
    /// </summary>
    public QuestPageModel? Read(TQuest? quest) => ReferenceEquals(quest, _quest)
        ? _model
        : quest is null ? null : create(quest);
}
