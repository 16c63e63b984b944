/*
 * Holds people for bulk insertion. BulkModel is a bare list that starts empty, and
 * BulkInsertWrapper adds a customer, a validate-only flag and package numbering that defaults to
 * package 1 of 1.
 */
using System.Collections.Generic;

namespace IntellimAccess.Api.Contracts
{
    public class BulkModel
    {
        public List<BulkPersonModel> People { get; set; }

        public BulkModel()
        {
            this.People = new List<BulkPersonModel>();
        }
    }

    public class BulkInsertWrapper
    {
        public bool ValidateOnly { get; set; }
        public string CustomerId { get; set; }
        public int NumberOfPackages { get; set; } = 1;
        public int PackageId { get; set; } = 1;
        public List<BulkPersonModel> Data { get; set; } = new List<BulkPersonModel>();
    }
}
