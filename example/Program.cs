// Saves one new retail order through KS2_RetailOrder.Save and prints its number and the commands
// the database received. Without DB_PROVIDER set, it runs on the SQL Server stand-in.
using System;
using System.Data;
using SqlServerStandIn;
using Torvoza.Kingshop.NewDal;

class Program
{
    static void Main()
    {
        bool standIn = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DB_PROVIDER"));
        if (standIn)
        {
            StandInFactory.Register();
            // The shop sends no gifts.
            StandInFactory.AnswerScalar("WHERE Name = @Name", "1");
        }

        DataSet ds = new DataSet();
        DataTable order = ds.Tables.Add("KS2_RetailOrder");
        // Columns added by name alone are string-typed, so every value below is given as text.
        foreach (string column in new[] { "RetailOrderID", "KSCustomer_ID", "EOrderID", "ReceiverName", "PaymentAmount" })
        {
            order.Columns.Add(column);
        }
        DataTable goods = ds.Tables.Add("KS2_RetailOrderGoods");
        foreach (string column in new[] { "RetailOrderID", "BarCode", "Quantity", "Price" })
        {
            goods.Columns.Add(column);
        }
        // These four tables carry only RetailOrderID and stay empty.
        foreach (string table in new[] { "KS2_RetailOrderCustomer", "KS2_RetailOrderLog", "KS2_RetailOrderQuantityLog", "KS2_RetailOrderRemarkLog" })
        {
            ds.Tables.Add(table).Columns.Add("RetailOrderID");
        }
        // RetailOrderID is left null; Save returns the number it gives the order.
        order.Rows.Add(null, "SHOP01", "E20261213001", "Li Lei", "199.00");
        goods.Rows.Add(null, "6901234567890", "1", "199.00");

        string retailOrderID = new KS2_RetailOrder().Save(ds, "admin");

        Console.WriteLine("New order: " + retailOrderID);
        if (standIn)
        {
            Console.WriteLine("Commands received:");
            foreach (ExecutedCommand cmd in StandInFactory.Executed)
            {
                // Each command is shown by the first line of its trimmed text, plus its parameter
                // count when it has any, e.g. "- INSERT INTO ...  (4 parameters)".
                Console.WriteLine("- " + cmd.Text.Trim().Split('\n')[0].Trim() + (cmd.Parameters.Count > 0 ? "  (" + cmd.Parameters.Count + " parameters)" : ""));
            }
        }
    }
}
