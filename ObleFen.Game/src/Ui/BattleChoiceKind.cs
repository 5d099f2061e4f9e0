namespace ObleFen.Game.Ui;

/// <summary>The player's action in a battle round — the four battle_fight options,
/// Item being the mp<:item> route (Battle.swf IGameItemManager).</summary>
public enum BattleChoiceKind { Attack, Skill, Item, Defend, Flee }
