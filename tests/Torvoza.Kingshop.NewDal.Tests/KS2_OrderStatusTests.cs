/*
 * Checks KS2_OrderStatus's reads: which table name each query gives its DataSet, the PlatformID
 * parameter it sends, and how GetKS2_OrderGoodsRefundStatus maps rows to objects. It also checks
 * that a failing command is logged and rethrown. The logging test takes the log length before the
 * call and reads only what was written after it, so entries left by other tests do not affect it.
 */
using System;
using System.Data;
using System.IO;
using SqlServerStandIn;
using Xunit;

namespace Torvoza.Kingshop.NewDal.Tests
{
    public class KS2_OrderStatusTests : StandInTest
    {
        [Fact]
        public void Select_ReturnsTheAnsweredRowsInTableKS2_OrderStatus()
        {
            StandInFactory.AnswerTables("FROM KS2_OrderStatus", StandInFactory.Table("ID,Name", new object[] { 1, "New" }, new object[] { 2, "Paid" }));

            DataSet ds = new KS2_OrderStatus().Select();

            Assert.Equal("KS2_OrderStatus", ds.Tables[0].TableName);
            Assert.Equal(2, ds.Tables[0].Rows.Count);
            Assert.Equal("Paid", ds.Tables[0].Rows[1]["Name"]);
        }

        [Fact]
        public void SelectByPlatformID_SendsThePlatformAndNamesItsTable()
        {
            StandInFactory.AnswerTables("FROM vKS2_OrderStatus", StandInFactory.Table("ID,PlatformID", new object[] { 7, 5 }));

            DataSet ds = new KS2_OrderStatus().SelectByPlatformID(5);

            // The returned table is named after the view the query reads, not after the class.
            Assert.Equal("vKS2_OrderStatus", ds.Tables[0].TableName);
            Assert.Single(ds.Tables[0].Rows);
            // The platform number is bound as PlatformID with its value unchanged.
            Assert.Equal(5, StandInFactory.Find("FROM vKS2_OrderStatus")[0]["PlatformID"]);
        }

        [Fact]
        public void GetKS2_OrderGoodsRefundStatus_BuildsOneStatusPerRow()
        {
            // Refund statuses come from a command whose text contains
            // KS2_OrderGoodsRefundStatusAdd; its columns match the properties asserted below.
            StandInFactory.AnswerTables("KS2_OrderGoodsRefundStatusAdd", StandInFactory.Table("ID,Status,PlatformID,MappingID,MappingData",
                new object[] { "10", "Refunding", 3, "WAIT", "wait_seller" },
                new object[] { "11", "Closed", 3, "CLOSED", "closed" }));

            // Each row becomes one object, in row order, with each column copied to the property
            // of the same name.
            var list = new KS2_OrderStatus().GetKS2_OrderGoodsRefundStatus(3);

            Assert.Equal(2, list.Count);
            Assert.Equal("10", list[0].ID);
            Assert.Equal("Refunding", list[0].Status);
            Assert.Equal(3, list[0].PlatformID);
            Assert.Equal("WAIT", list[0].MappingID);
            Assert.Equal("wait_seller", list[0].MappingData);
            Assert.Equal("CLOSED", list[1].MappingID);
            Assert.Equal(3, StandInFactory.Find("KS2_OrderGoodsRefundStatusAdd")[0]["PlatformID"]);
        }

        [Fact]
        public void GetKS2_OrderGoodsRefundStatus_GivesAnEmptyListWhenNoRowComesBack()
        {
            StandInFactory.AnswerTables("KS2_OrderGoodsRefundStatusAdd", StandInFactory.Table("ID,Status,PlatformID,MappingID,MappingData"));

            // Zero rows give an empty list, not null, so callers can iterate over it without a
            // check.
            var list = new KS2_OrderStatus().GetKS2_OrderGoodsRefundStatus(3);

            Assert.NotNull(list);
            Assert.Empty(list);
        }

        [Fact]
        public void AFailingCommandIsLoggedWithItsSqlAndRethrown()
        {
            long before = LogLength();
            // The view query fails with this message instead of returning rows.
            StandInFactory.AnswerError("FROM vKS2_OrderStatus", "Invalid object name 'vKS2_OrderStatus'.");

            var ex = Assert.Throws<StandInException>(() => new KS2_OrderStatus().SelectByPlatformID(1));

            Assert.Equal("Invalid object name 'vKS2_OrderStatus'.", ex.Message);
            string added = LogSince(before);
            // The log entry names the class and method in the form Class(Method) and carries both
            // the error message and the SQL text, while the exception reaches the caller with its
            // message unchanged.
            Assert.Contains("KS2_OrderStatus(SelectByPlatformID)", added);
            Assert.Contains("Invalid object name 'vKS2_OrderStatus'.", added);
            Assert.Contains("WHERE PlatformID = @PlatformID", added);
        }
    }
}
