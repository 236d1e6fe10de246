/*
 * Checks how KS2_RetailOrder deletes retail orders by reading the commands StandInFactory records
 * and answering the scalar and rows-affected fragments each delete path asks about. DeleteByID and
 * DeleteByIDWithReturnCode each send one batch keyed by RetailOrderID. DeleteMergeOrderByID first
 * counts merged rows and sends its IsDeleteMerge batch only after that count, so each test
 * registers its answers before calling the method.
 */
using SqlServerStandIn;
using Torvoza.Core;
using Xunit;

namespace Torvoza.Kingshop.NewDal.Tests
{
    public class DeleteOrderTests : StandInTest
    {
        /// <summary>
        /// Fragment of the count query DeleteMergeOrderByID runs first; the number answered here
        /// decides whether the merge delete batch is sent at all.
        /// </summary>
        private const string MergedCount = "SELECT COUNT(1) FROM KS2_RetailOrder WHERE IsMerge=1";
        /// <summary>
        /// Fragment that singles out the merge delete batch among the recorded commands, both for
        /// answering it and for finding it afterwards.
        /// </summary>
        private const string MergeDelete = "IsDeleteMerge=1";

        [Fact]
        public void DeleteByID_SendsItsDeleteBatchWithTheOrderID()
        {
            new KS2_RetailOrder().DeleteByID("R100", "u1");

            ExecutedCommand cmd = Assert.Single(StandInFactory.Executed);
            Assert.Contains("DELETE FROM KS2_RetailOrder", cmd.Text);
            // The same single batch that deletes the order also resets IsMerge and empties
            // MergeRetailOrderID, so no separate statement is recorded for that step.
            Assert.Contains("SET IsMerge=0,MergeRetailOrderID=''", cmd.Text);
            Assert.Contains("DELETE KS2_PLuginTempCustomer", cmd.Text);
            Assert.Equal("R100", cmd["RetailOrderID"]);
        }

        [Fact]
        public void DeleteByIDWithReturnCode_ReturnsTheCodeTheBatchAnswers()
        {
            // The delete batch text contains fun_IsMergeRetailOrder, so the 1 answered here is the
            // value that comes back as result.Code.
            StandInFactory.AnswerScalar("fun_IsMergeRetailOrder", 1);

            Result result = new KS2_RetailOrder().DeleteByIDWithReturnCode("R100", "u1");

            Assert.Equal(1, result.Code);
            ExecutedCommand cmd = Assert.Single(StandInFactory.Executed);
            Assert.Contains("DELETE FROM KS2_RetailOrder", cmd.Text);
            Assert.Equal("R100", cmd["RetailOrderID"]);
            Assert.Equal("u1", cmd["UserNo"]);
        }

        [Fact]
        public void DeleteMergeOrderByID_DeletesAMergedOrder()
        {
            StandInFactory.AnswerScalar(MergedCount, 2);
            // A count of 2 lets the delete go ahead; the batch then reports 5 affected rows, and
            // the method turns that into Code 1 rather than passing the row count through.
            StandInFactory.AnswerRowsAffected(MergeDelete, 5);

            Result result = new KS2_RetailOrder().DeleteMergeOrderByID("R100", "u1");

            Assert.Equal(1, result.Code);
            Assert.Equal("R100", Assert.Single(StandInFactory.Find(MergedCount))["RetailOrderID"]);
            ExecutedCommand cmd = Assert.Single(StandInFactory.Find(MergeDelete));
            Assert.Equal("R100", cmd["RetailOrderID"]);
            Assert.Equal("u1", cmd["UserNo"]);
        }

        [Fact]
        public void DeleteMergeOrderByID_RefusesAnOrderNothingWasMergedInto()
        {
            StandInFactory.AnswerScalar(MergedCount, 0);

            Result result = new KS2_RetailOrder().DeleteMergeOrderByID("R100", "u1");

            Assert.Equal(-1, result.Code);
            Assert.Equal("仅能删除合并订单", result.Message);
            // Only the count query was recorded, which shows the merge delete batch is never sent
            // when the count is zero.
            Assert.Single(StandInFactory.Executed);
        }

        [Fact]
        public void DeleteMergeOrderByID_RefusesWhenTheBatchReportsMinusOne()
        {
            StandInFactory.AnswerScalar(MergedCount, 1);
            // A batch answer of -1 is turned into Code -2, with a message that names the order ID.
            StandInFactory.AnswerRowsAffected(MergeDelete, -1);

            Result result = new KS2_RetailOrder().DeleteMergeOrderByID("R100", "u1");

            Assert.Equal(-2, result.Code);
            Assert.Equal("零售订单【R100】不存在或者状态不是未处理", result.Message);
        }
    }
}
