/*
 * Pairs one role with the number of the device port that powers it; the attributes set the group
 * and label a property editor shows.
 */
namespace RalviLor.Devices
{
    public class RCUPort
    {
        [System.ComponentModel.Category("RCU port properties"),
        System.ComponentModel.DisplayName("Port type")]
        public RCUPortType PortType { get; set; }
      
        [System.ComponentModel.Category("RCU port properties"),
        System.ComponentModel.DisplayName("Port number")]
        public int PortNumber { get; set; }
    }
}
