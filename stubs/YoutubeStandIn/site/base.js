var _yt_player={};(function(g){var window=this;
var Zx={Ab:function(a){a.reverse()},Cd:function(a,b){a.splice(0,b)},Ef:function(a,b){var c=a[0];a[0]=a[b%a.length];a[b%a.length]=c}};
Wq=function(a){a=a.split("");Zx.Cd(a,2);Zx.Ab(a,51);Zx.Ef(a,7);return a.join("")};
g.config={signatureTimestamp:20073};})(_yt_player);
