-- PlanGamesWA: on login, has WeakAuras track the spells of this character's row in `profiles`
-- (character, realm, spell ids), one icon per spell that shows while the aura is on the player.
-- A character without a row gets nothing; an aura that WeakAuras already holds is left as it is.
local frame = CreateFrame("Frame")
frame:RegisterEvent("PLAYER_LOGIN")
frame:SetScript("OnEvent", function(self)
  self:UnregisterEvent("PLAYER_LOGIN")
  local character, realm = UnitName("player"), GetRealmName()
  for _, row in ipairs(profiles) do
    if row[1] == character and row[2] == realm then
      for _, spell in ipairs(row[3]) do
        local id = "PlanGames " .. spell
        local name, _, icon = GetSpellInfo(spell)
        if name and not WeakAuras.GetData(id) then
          WeakAuras.Add({
            id = id,
            regionType = "icon",
            displayIcon = icon,
            trigger = { type = "aura", unit = "player", debuffType = "HELPFUL", names = { name }, spellIds = { spell } },
            load = { use_name = true, name = character },
          })
        end
      end
    end
  end
end)
