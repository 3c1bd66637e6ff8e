-- TalraNoElv: on login, applies this character's action in `plans` (character, realm, action,
-- token) once through ElvUI, and records the token in TalraNoElvDB so it is not applied again.
-- dpsCaster, healer and tank set up that layout, reset resets the profile, and restore brings the
-- profile back as it was before the last action.
local frame = CreateFrame("Frame")
frame:RegisterEvent("PLAYER_LOGIN")
frame:SetScript("OnEvent", function(self)
  self:UnregisterEvent("PLAYER_LOGIN")
  TalraNoElvDB = TalraNoElvDB or {}
  local E = unpack(ElvUI)
  local character, realm = UnitName("player"), GetRealmName()
  for _, row in ipairs(plans) do
    local action, token = row[3], row[4]
    if row[1] == character and row[2] == realm and TalraNoElvDB.token ~= token then
      if action == "restore" then
        if TalraNoElvDB.before then
          E.data:ResetProfile()
          E:CopyTable(E.db, TalraNoElvDB.before)
        end
      else
        TalraNoElvDB.before = E:CopyTable({}, E.db)
        if action == "reset" then E.data:ResetProfile() else E:SetupLayout(action) end
      end
      TalraNoElvDB.token = token
      E:UpdateAll(true)
    end
  end
end)
