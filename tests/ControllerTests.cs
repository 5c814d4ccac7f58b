using System;
using System.IO;
using System.Threading;
using Xunit;

namespace AldaVex.Tests {
public class ControllerTests {
 [Fact]
 public void AutoFindsTheBoardAtItsAccessPoint(){
  using(new Stands().Board("--ap 127.0.0.2 --usb 0"))using(var c=new Controller()){
   var r=Stands.D(c.Auto());Assert.True(Json.B(r,"connected"),Json.Text(r));Assert.Equal("directa",Json.V(r,"via"));
  }
 }
}}
