/*
 * Base for one reversible system change. Fields carry its id, texts and flags, while subclasses
 * check whether it is applied, apply and revert it against a KeyStore of backups, and report
 * whether a backup exists. Available is true unless a subclass overrides it.
 */
namespace RenlaNix
{
    // One reversible system change.
    internal abstract class Tweak
    {
        public string Id;
        public string Title;
        public string Description;
        public string Category;
        public bool Recommended;
        public bool NeedsRestart;

        public virtual bool Available { get { return true; } }
        public abstract bool IsApplied();
        public abstract void Apply(KeyStore backup);
        public abstract void Revert(KeyStore backup);
        public abstract bool HasBackup(KeyStore backup);
    }
}
