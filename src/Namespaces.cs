// These namespaces are imported (or aliased) by the first commit's files, but nothing in them is
// used; they only have to exist. Torvoza.Kingshop.Dal.Tool must stay a namespace with no member
// named Tool (see shared/GAPS.md, "Name-resolution facts").
namespace Torvoza.Fgs.DAL.Common { }
namespace Torvoza.Fgs.DAL.Common.Entry { }
namespace Torvoza.Kingshop.Commons.CustomerService { }
namespace Torvoza.Kingshop.Commons.JDSafe { }
namespace Torvoza.Kingshop.Commons.RetailOrder { }
namespace Torvoza.Kingshop.Commons.Template { }
namespace Torvoza.Kingshop.Commons.Tool { }
namespace Torvoza.Kingshop.Dal.KSCommon { }
namespace Torvoza.Kingshop.Dal.KSCustomer { }
namespace Torvoza.Kingshop.Dal.KSMessageRemind { }
namespace Torvoza.Kingshop.Dal.Product { }
namespace Torvoza.Kingshop.Dal.RetailOrder { }
namespace Torvoza.Kingshop.Dal.Tool { }
namespace Torvoza.Kingshop.Entity.Common { }
namespace Torvoza.Kingshop.Entity.KS2EntryApp.InvandWHLocation.Commonds { }
namespace Torvoza.Kingshop.Entity.KS2EntryApp.InvandWHLocation.Request { }
namespace Torvoza.Kingshop.Entity.RestPacket.Common.RetailOrder { }
namespace Torvoza.Kingshop.Entity.RestPacket.JuShuiTan.RetailOrder.Request { }
namespace Torvoza.Kingshop.Entity.RestPacket.OMS { }
namespace Torvoza.Kingshop.Entity.RestPacket.ZNet.RetailOrder.Request { }
namespace Torvoza.Kingshop.Entity.RetailOrder { }
namespace Torvoza.Kingshop.Entity.Tool { }
namespace Torvoza.Kingshop.NetDal { }
