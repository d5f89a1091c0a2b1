// Stand-in for the game's economy classes: customers and their data, dealers, suppliers, products, effects, days.
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Product;
using UnityEngine;

namespace Il2CppScheduleOne.GameTime
{
    public enum EDay { Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Sunday }
}

namespace Il2CppScheduleOne.Product
{
    public enum EDrugType { Marijuana, Methamphetamine, Cocaine, MDMA, Shrooms, Heroin }
}

namespace Il2CppScheduleOne.Effects
{
    public class Effect : ScriptableObject
    {
        public string ID = "";
    }
}

namespace Il2CppScheduleOne.Economy
{
    public enum ECustomerStandard { VeryLow, Low, Moderate, High, VeryHigh }

    public sealed class ProductTypeAffinity : Il2CppSystem.Object
    {
        public EDrugType DrugType;
        public float Affinity;
    }

    public sealed class CustomerAffinityData : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<ProductTypeAffinity> ProductAffinities = new Il2CppSystem.Collections.Generic.List<ProductTypeAffinity>();

        // Writes this data's values into the other: matching drug types are set, missing ones added.
        public void CopyTo(CustomerAffinityData data)
        {
            for (var i = 0; i < ProductAffinities.Count; i++)
            {
                var from = ProductAffinities[i];
                if (from == null) continue;
                ProductTypeAffinity to = null;
                for (var j = 0; j < data.ProductAffinities.Count && to == null; j++)
                    if (data.ProductAffinities[j]?.DrugType == from.DrugType) to = data.ProductAffinities[j];
                if (to == null) data.ProductAffinities.Add(to = new ProductTypeAffinity { DrugType = from.DrugType });
                to.Affinity = from.Affinity;
            }
        }
    }

    public class CustomerData : ScriptableObject
    {
        public float MinWeeklySpend = 200f;
        public float MaxWeeklySpend = 500f;
        public int MinOrdersPerWeek = 1;
        public int MaxOrdersPerWeek = 3;
        public EDay PreferredOrderDay;
        public int OrderTime = 1200;
        public ECustomerStandard Standards = ECustomerStandard.Moderate;
        public bool CanBeDirectlyApproached = true;
        public bool GuaranteeFirstSampleSuccess;
        public float MinMutualRelationRequirement;
        public float MaxMutualRelationRequirement = 3f;
        public float CallPoliceChance = 0.1f;
        public float BaseAddiction;
        public float DependenceMultiplier = 1f;
        public CustomerAffinityData DefaultAffinityData = new CustomerAffinityData();
        public Il2CppSystem.Collections.Generic.List<Effect> PreferredProperties = new Il2CppSystem.Collections.Generic.List<Effect>();
    }

    public class Customer : MonoBehaviour
    {
        public CustomerData customerData;
        public CustomerAffinityData currentAffinityData;

        // The runtime taste starts as a copy of the data's default taste.
        protected override void Awake()
        {
            if (currentAffinityData != null || customerData == null || customerData.DefaultAffinityData == null) return;
            currentAffinityData = new CustomerAffinityData();
            customerData.DefaultAffinityData.CopyTo(currentAffinityData);
        }
    }

    public sealed class DealerData : Il2CppSystem.Object
    {
        public float SalesCutPercentage = 0.2f;
        public float SigningFee;
    }

    public class Dealer : NPC
    {
        public DealerData DealerData = new DealerData();
    }

    public sealed class SupplierData : Il2CppSystem.Object
    {
        public float MinimumDeaddropOrderLimit = 100f;
        public float MaximumDeaddropOrderLimit = 500f;
    }

    public class Supplier : NPC
    {
        public SupplierData SupplierData = new SupplierData();
    }

    public class DeliveryLocation : MonoBehaviour
    {
        public Transform CustomerStandPoint;
    }
}
