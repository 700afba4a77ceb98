/*
 * Defines an Entity Framework code-first model: a context tied to the "OrdersDatabase" name that
 * exposes one set of orders, each keyed by an integer the database assigns.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;

namespace EvvaLor.SP2013.BestPractices.ConsoleApp
{
    public class OrderContext : DbContext
    {
        public OrderContext() : base("OrdersDatabase")
        {
        }

        public DbSet<Order> Orders { get; set; }
    }

    public class Order
    {
        /// <summary>
        /// Identity generation means an Order is added with OrderId left at 0, and the database
        /// fills it in on save.
        /// </summary>
        [Required()]
        [Key()]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int OrderId { get; set; }
        public DateTime OrderDate { get; set; }
        public string CustomerID { get; set; }
    }
}
