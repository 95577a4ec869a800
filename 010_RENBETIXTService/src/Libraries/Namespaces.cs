// Namespaces of the maker's libraries that 010 files import but from which they use no type.
namespace RENBETIX.Extensions.ClientCore.Concurrency { }
namespace RENBETIX.Extensions.Logging.Abstracts { }
namespace RENBETIX.Extensions.Signing.RSA.Abstracts.Interfaces { }
namespace RENBETIX.Extensions.ZEProfil.Abstracts.ProjektPause.Profil { }
namespace RENBETIX.Utils.Shared { }
namespace StructuredFilesLogging { }
