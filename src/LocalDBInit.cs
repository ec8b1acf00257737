/*
 * Hands the loader three static initializers, all at the lowest priority and wrapped as
 * thread-start delegates, and the loader decides when they run. The first one registers the query
 * that LocalStorageListTrl runs.
 */
using Quest.Toad.Loading;
using System.Threading;
using Quest.Toad.LocalDB.Trl;
using Quest.Toad.LocalDB.Mapping;

namespace Quest.Toad.LocalDB
{
    class LocalDBInit : IAssemblyInit
    {
        #region IAssemblyInit Members

        public InitSteps GetInitializationSteps
        {
            get
            {
                // A new step list is built on every read of this property.
                InitSteps steps = new InitSteps(new IInitStep[]
                {
                    new InitStep(InitPriority.Lowest, new ThreadStart(LocalStorageListTrl.Init)),
                    new InitStep(InitPriority.Lowest, new ThreadStart(MappingTableObject.Init)),
                    new InitStep(InitPriority.Lowest, new ThreadStart(HUBCrossQueryMapping.Init)),
                });

                return steps;
            }
        }

        #endregion
    }
}
