% A patch antenna on FR4, fed by a lumped port
physical_constants;
unit = 1e-3;
patch.width = 30; patch.length = 20;
sub.epsR = 4.3; sub.thick = 1.6;
f0 = 2.4e9; fc = 1e9;
FDTD = InitFDTD('NrTS', 30000);
FDTD = SetGaussExcite(FDTD, f0, fc);
CSX = InitCSX();
CSX = AddMaterial(CSX, 'FR4');
CSX = SetMaterialProperty(CSX, 'FR4', 'Epsilon', sub.epsR, 'Kappa', 1e-3*2*pi*f0*EPS0*sub.epsR);
CSX = AddBox(CSX, 'FR4', 0, [-30 -25 0], [30 25 sub.thick]);
CSX = AddMetal(CSX, 'patch');
CSX = AddBox(CSX, 'patch', 10, [-patch.width/2 -patch.length/2 sub.thick], [patch.width/2 patch.length/2 sub.thick]);
p(1,:) = [-30 30 30 -30];
p(2,:) = [-25 -25 25 25];
CSX = AddMetal(CSX, 'gnd');
CSX = AddPolygon(CSX, 'gnd', 10, 2, 0, p);
CSX = AddCylinder(CSX, 'gnd', 10, [5 0 0], [5 0 sub.thick], 0.3);
start = [-6 -0.5 0]; stop = [-6 0.5 sub.thick];
[CSX port] = AddLumpedPort(CSX, 5, 1, 50, start, stop, [0 0 1], true);
for n = 1:3
  CSX = AddBox(CSX, 'patch', 10, [n 0 0], [n 1 0]);
end
