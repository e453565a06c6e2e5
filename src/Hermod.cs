/*
 * Defines three items and the trader that sells them. Register clones existing prefabs into a
 * shoe, a food and a flask through SeafarerGear and gives the shoe and flask status effects. Store
 * later hangs a disabled Trader under the given transform and stocks it from Goods, and IsHis
 * recognises that trader by its name token.
 */
using UnityEngine;
using Jotunn.Managers;
namespace IslandsOfValheim {
// Hermod the Swift: the shoe, the honey, the flask.
static class Hermod {
  internal const string Shoe="IoV_SleipnirShoe", Honey="IoV_HermodHoney", Flask="IoV_NineNightsFlask";
  internal const string NameToken="$iov_hermod";
  /// <summary>
  /// Flat triplets of prefab name, stack and price, read three at a time by Store; the shoe sells
  /// as 1 for 1000.
  /// </summary>
  static readonly object[] Goods={Shoe,1,1000, Honey,5,500, Flask,3,300 };
  internal static void Register() {
    var shoeEff=SeafarerGear.Effect("IoV_SE_SleipnirShoe","iov_se_shoe",false);
    shoeEff.m_speedModifier=0.1f; shoeEff.m_runStaminaDrainModifier=-0.2f;
    var shoe=SeafarerGear.Clone(Shoe,new[]{"TrinketIronStamina","TrinketBronzeStamina","TrinketIronHealth"},
      "iov_hermod_shoe",Recolor.ToHue(0.6f,0.1f,.85f));
    // A null clone leaves nothing to wire, so the effect stays unattached; the effect borrows the
    // item's own icon.
    if(shoe!=null){var sd=shoe.ItemDrop.m_itemData.m_shared;sd.m_equipStatusEffect=shoeEff;sd.m_maxQuality=1;shoeEff.m_icon=shoe.ItemDrop.m_itemData.GetIcon();}
    SeafarerGear.Food(Honey,new[]{"Honey"},"iov_hermod_honey",20,70,1800,2,Recolor.Pale(1f,1f));
    var flaskEff=SeafarerGear.Effect("IoV_SE_NineNights","iov_se_flask",false); flaskEff.m_ttl=600; flaskEff.m_runStaminaDrainModifier=-0.5f;
    var flask=SeafarerGear.Clone(Flask,new[]{"MeadStaminaMedium","MeadStaminaMinor"},"iov_hermod_flask",Recolor.ToHue(.64f,.55f,.6f));
    if(flask!=null){var fd=flask.ItemDrop.m_itemData.m_shared;fd.m_consumeStatusEffect=flaskEff;fd.m_maxStackSize=10;flaskEff.m_icon=flask.ItemDrop.m_itemData.GetIcon();}
  }
  internal static Trader Store(Transform him) {
    var go=new GameObject("IoV_HermodStore"); go.transform.SetParent(him,false); go.transform.localPosition=Vector3.zero;
    var t=go.AddComponent<Trader>(); t.enabled=false;
    t.m_name=NameToken; t.m_standRange=15f; t.m_greetRange=6f; t.m_byeRange=9f;
    t.m_hideDialogDelay=5f; t.m_randomTalkInterval=40f; t.m_dialogHeight=2.2f;
    t.m_randomTalk=new(); t.m_randomGreets=new(); t.m_randomGoodbye=new(); t.m_randomStartTrade=new(); t.m_randomBuy=new(); t.m_randomSell=new();
    t.m_items=new();
    for(int i=0;i<Goods.Length;i+=3) {
      // Entries whose prefab or ItemDrop is missing are skipped, not added.
      var p=PrefabManager.Instance.GetPrefab((string)Goods[i]); var drop=p?p.GetComponent<ItemDrop>():null; if(!drop) continue;
      t.m_items.Add(new Trader.TradeItem{ m_prefab=drop,m_stack=(int)Goods[i+1],m_price=(int)Goods[i+2],
        m_requiredGlobalKey="",m_tooltip="",m_name="",m_buyPlayerEffects=new EffectList() });
    }
    return t;
  }
  /// <summary>
  /// Matches any trader carrying this name token.
  /// </summary>
  internal static bool IsHis(Trader trader) => trader!=null && trader.m_name==NameToken;
}
}
