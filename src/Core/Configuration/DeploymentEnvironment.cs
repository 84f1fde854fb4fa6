using System.Text.Json;

namespace Raven.Core.Configuration
{
    /// <summary>
    /// Supported deployment environments.
    /// </summary>
    public enum DeploymentEnvironment
    {
        /// <summary>
        /// Members carry default numeric values, so reordering them changes those values.
        /// </summary>
        Local,
        Beta,
        Prod
    }
}
