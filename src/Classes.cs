/*
 * Plain data holders with settable properties and no logic; SetWriteoffResponse nests a list of
 * Purchase items, one LoyaltyCalcStats and one PointCalcResult, so a whole response reads as one
 * object tree.
 */
using System;
using System.Collections.Generic;

namespace TalsaDex
{
    public class LoyaltyCalcStats
    {
        public int collectedTotal { get; set; }
        public int awardsTotal { get; set; }
        public double favoriteDiscount { get; set; }
        public double discount { get; set; }
    }
    public class PointCalcResult
    {
        public int total { get; set; }
        public int availablePoints { get; set; }
        public double pointsAsDiscount { get; set; }
        public double pointRate { get; set; }
        /// <summary>
        /// Typed as a list of Object, so the entries have no declared shape here and callers must
        /// cast them.
        /// </summary>
        public List<Object> lines { get; set; }
    }

    public class SetWriteoffResponse
    { 
        public string id { get; set; }
        public string externalId { get; set; }
        public List<Purchase> purchases { get; set; } 
        public string posType { get; set; } 
        public double total { get; set; } 
        public double totalOriginal { get; set; } 
        public LoyaltyCalcStats loyaltyCalcStats { get; set; } 
        public PointCalcResult pointCalcResult { get; set; } 
    } 

}
