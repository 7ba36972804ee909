namespace PetCompanion.Example
{
    public partial class Host
    {
        private void AddAiCommands()
        {
        }
    }
}
