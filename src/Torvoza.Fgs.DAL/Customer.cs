using Torvoza.Core;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// Customer (shop and dealer) master data.
    /// </summary>
    public static class Customer
    {
        /// <summary>True when the customer is self-operated (Customer.IsSelf).</summary>
        public static bool IsSelf(string customerId)
        {
            return ConvertService.ConvertToBool(DatabaseService.Scalar(DatabaseService.NewDatabase(), null, null, "Customer(IsSelf)",
                "SELECT TOP 1 IsSelf FROM Customer WHERE Customer_ID = @Customer_ID", "Customer_ID", customerId));
        }
    }
}
