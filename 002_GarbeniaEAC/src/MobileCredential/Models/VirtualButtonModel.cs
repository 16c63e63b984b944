/*
 * Virtual buttons as id and name, and a response that carries only the button id.
 */
namespace Garbenia.EAC.MobileCredential.Models
{
    public class VirtualButtonModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class VirtualButtonResponse
    {
        public int ButtonId { get; set; }
    }
}
