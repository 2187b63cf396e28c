/*
 * Pairs a display label with a USB pipe id, and ToString returns the label so a list of these
 * shows readable names.
 */
namespace Seldelio.Comm.intern.ServiceMasterPlus
{
    class EndpointItem
    {
        public string Name;
        public int PipeId;

        public EndpointItem(string name, int pipeId)
        {
            Name = name;
            PipeId = pipeId;
        }

        public override string ToString()
        {
            return Name;
        }
    }

}
