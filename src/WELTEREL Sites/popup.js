const $ = (id) => document.getElementById(id);
const say = (t) => { $("status").textContent = t; };
const ascii = (s) => { try { return /[^\x00-\x7f]/.test(s) && !/[\/:?#@\\]/.test(s) ? new URL("http://" + s).hostname : s; } catch { return s; } };

chrome.storage.local.get(["code", "sites"]).then(({ code, sites }) => {
  $("code").value = code || "";
  $("sites").value = (sites || []).join("\n");
});

$("save").onclick = async () => {
  const code = $("code").value.trim();
  // Chrome gives the PAC script and the bridge a name such as пример.рф in its ASCII form.
  const sites = $("sites").value.split("\n").map((s) => s.trim().toLowerCase()).filter(Boolean).map(ascii);
  let res;
  try {
    res = await fetch("http://127.0.0.1:49271/sites", {
      method: "PUT",
      headers: { "Authorization": "Bearer " + code, "Content-Type": "application/json" },
      body: JSON.stringify(sites)
    });
  } catch {
    return say("Программа закрыта или сайты в браузере выключены.");
  }
  if (res.status === 401) return say("Неверный код. Скопируйте код в окне программы заново.");
  if (res.status === 400) return say("Сайты пишутся именами, например example.com, без https://, пути и IP-адреса.");
  if (res.status !== 204) return say("Ошибка: " + res.status);
  await chrome.storage.local.set({ code, sites });
  if (sites.length) {
    const data = "function FindProxyForURL(url, host) { var s = " + JSON.stringify(sites) +
      "; host = host.toLowerCase(); for (var i = 0; i < s.length; i++) " +
      "if (host === s[i] || host.slice(-s[i].length - 1) === '.' + s[i]) return 'PROXY 127.0.0.1:49271'; return 'DIRECT'; }";
    await chrome.proxy.settings.set({ value: { mode: "pac_script", pacScript: { data } }, scope: "regular" });
  } else {
    await chrome.proxy.settings.clear({ scope: "regular" });
  }
  say("Сохранено: " + sites.length + " сайт(ов).");
};
