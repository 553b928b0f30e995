/*
 * Base for modules with a fixed id. The constructor calls init after storing the id, before any
 * derived constructor body runs.
 */
namespace common
{
    public abstract class ModuleBase
    {
        public readonly int moduleId;

        protected ModuleBase(int moduleId)
        {
            this.moduleId = moduleId;
            init();
        }

        protected abstract void init();
    }
}
