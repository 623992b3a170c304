/*
 * Saves and restores the sprite decorations under a level's decorator root as XML, and hands them
 * back to the object pool. GetXml gathers the children tagged "Decorator" into a shared static
 * list and writes one element for each. LoadFromXml draws a Sprite-pool object for each element
 * and shifts it by the level position offset. Clean returns tagged children to the pool, and
 * InitStaticData empties the shared list.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

public class Decorator : PoolableObject {

    //-------------------------------------------------------------------------------
    // private vars
    private GameManager MyGameManager;
    /// <summary>
    /// This list is shared by every instance and refilled on each GetXml call, so between calls it
    /// holds the decorators of the last root written.
    /// </summary>
    private static List<Transform> DecoratorTList = new List<Transform>();

    //-------------------------------------------------------------------------------
    // initializers

    // reset container
    public static void InitStaticData () {
		DecoratorTList.Clear();
	}
	
	private void Awake () {
		MyTransform = transform;
		MyGameManager = GameManager.Instance;
	}

    // return decorators to pool Destroy
    // called during level creation and structure saving
    public static void Clean(Transform root) {
		// Walks from the last child down, so if returning a child to the pool detaches it from
		// root, the indices of the children not yet visited stay valid.
		for (int i = root.childCount - 1; i >= 0; --i) {
			Transform childT = root.GetChild(i);
			if (childT.tag == "Decorator") {
				childT.GetComponent<PoolableObject>().ReturnToPool();
			}
		}
	}


    //-------------------------------------------------------------------------------
    // parser
    public static XmlElement GetXml (XmlDocument doc, Transform decorRoot) {
		XmlElement decoratorListNode = doc.CreateElement("decorator_list");
		
		if (decorRoot == null) {
			// A null root yields an empty decorator_list element with no count attribute.
			return decoratorListNode;
		}
		
		// refresh container
		DecoratorTList.Clear();
		foreach (Transform childT in decorRoot) {
			if (childT.tag == "Decorator") {
				DecoratorTList.Add(childT);
			}
		}
		
		// count records how many tagged children were found; LoadFromXml does not read it and
		// walks the child elements instead.
		decoratorListNode.SetAttribute("count", DecoratorTList.Count.ToString());
		foreach (Transform t in DecoratorTList) {
			XmlElement decoratorNode = (XmlElement)decoratorListNode.AppendChild(doc.CreateElement("decorator"));
			// Each component is written with three decimals in the invariant culture, so a world x
			// of 1.23456 and a y of -2 give "1.235,-2.000,..." whatever the machine's locale.
			decoratorNode.SetAttribute("pos", string.Format(CultureInfo.InvariantCulture, "{0:0.000}", t.position.x) + "," + string.Format(CultureInfo.InvariantCulture, "{0:0.000}", t.position.y) + "," + string.Format(CultureInfo.InvariantCulture, "{0:0.000}", t.position.z));
			decoratorNode.SetAttribute("rotation", string.Format(CultureInfo.InvariantCulture, "{0:0.000}", t.eulerAngles.x) + "," + string.Format(CultureInfo.InvariantCulture, "{0:0.000}", t.eulerAngles.y) + "," + string.Format(CultureInfo.InvariantCulture, "{0:0.000}", t.eulerAngles.z));
			decoratorNode.SetAttribute("local_scale", string.Format(CultureInfo.InvariantCulture, "{0:0.000}", t.localScale.x) + "," + string.Format(CultureInfo.InvariantCulture, "{0:0.000}", t.localScale.y) + "," + string.Format(CultureInfo.InvariantCulture, "{0:0.000}", t.localScale.z));
			decoratorNode.SetAttribute("name", t.GetComponent<SpriteRenderer>().sprite.name);
		}
		
		return decoratorListNode;
	}
	
	public static void LoadFromXml (XmlNode rootNode, Transform decorRoot) {
		
		// skip if argument test fails
        if (decorRoot == null) {
			return;
		}

        // reference level offset ; use after loading
        Vector3 levelOffsetV = LevelXmlGenerator.Instance.LevelPositionOffset;
		
		XmlNode decoratorListNode = rootNode.SelectSingleNode("decorator_list");
		foreach (XmlNode decoratorNode in decoratorListNode) {
			Vector3 pos = Utils.Vector3FromString(decoratorNode.Attributes["pos"].Value);
			Vector3 rotation = Utils.Vector3FromString(decoratorNode.Attributes["rotation"].Value);
			Vector3 localScale = Utils.Vector3FromString(decoratorNode.Attributes["local_scale"].Value);
			string spriteName = decoratorNode.Attributes["name"].Value;
			
			ObjectPool.PoolType poolType = ObjectPool.PoolType.Sprite;

			GameObject decoratorGameObject = PoolManager.Instance.FindInActiveObjectOfType(poolType);
			decoratorGameObject.transform.parent = decorRoot.transform;
			// Saved positions are world positions and the level offset is added here, so a saved x
			// of 10 with an offset x of 100 lands at 110.
			decoratorGameObject.transform.position = pos + levelOffsetV;
			decoratorGameObject.transform.rotation = Quaternion.Euler(rotation.x, rotation.y, rotation.z);
			decoratorGameObject.transform.localScale = localScale;
			decoratorGameObject.GetComponent<SpriteRenderer>().sprite = SpriteStorage.Instance.GetSprite(spriteName);
		}
	}
}
