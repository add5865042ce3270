/*
 * Carries the database name and connection string that DocumentDBContext receives through Options.
 */
namespace WelbeRex.Core.Infrastructure.Domain
{
    public class DocumentDbSettingsModel
    {
        public string Name { get; set; }

        public string Connection { get; set; }
    }
}
