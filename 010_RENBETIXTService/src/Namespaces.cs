// Namespaces of the TService that its files import but from which they use no type.
namespace RENBETIX.TService.Helper { }
namespace RENBETIX.TService.Extensions { }
namespace RENBETIX.TService.Interfaces { }
namespace RENBETIX.TService.TerminalLayer.Helper { }
namespace RENBETIX.TService.TerminalLayer.ResClass { }
namespace RENBETIX.TService.TerminalLayer.InterfaceAgent { }
namespace RENBETIX.TService.TerminalLayer.Datagrammer { }
namespace RENBETIX.TService.BusinessLayer.businessLayer { }
namespace RENBETIX.TService.BusinessLayer.Extensions { }
namespace RENBETIX.TService.BusinessLayer.Interface.Models { }
namespace RENBETIX.TService.BusinessLayer.Service.AppData.Shifts { }
namespace RENBETIX.TService.ComponentDataHub.Common { }
