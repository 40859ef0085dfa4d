/*
 * Agent reply to a request, matched by RequestId, with a success flag.
 */
namespace Dorrevio.Net.Models.DorrevioSystem
{
  public class AgentConfirmation : BaseModel
  {
    public string RequestId { get; set; }

    public bool Succeeded { get; set; }
  }
}
